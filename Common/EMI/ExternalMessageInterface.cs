using System;
using System.Text;
using HMI;

namespace EMI
{
    public delegate void DebugInfoEventDelegate(object sender, string debugInfo);

    /// <summary>
    /// Requests to the objects of the drive over HMI. A request is a message with READ_NX or
    /// WRITE_NX_R; the drive answers with ANSWER_M to the same object, whose data field starts with
    /// an error code (0 = done, 2 = file or folder not found, 9 = unknown handle, 17 = exists,
    /// 22 = invalid argument, 39 = folder not empty) followed by the result. Numbers in requests and
    /// results are sent high byte first, texts as ISO-8859-1 ending with a 0 byte.
    /// </summary>
    public class ExternalMessageInterface
    {
        #region Types and events
        public enum EMIErrorType
        {
            Critical,
            Warning,
            Information
        }

        public delegate void EMIErrorEventHandler(object sender, string message, EMIErrorType type);

        public event EMIErrorEventHandler ErrorReceivedEvent;
        #endregion

        /// <summary>Error code given when the drive does not answer.</summary>
        public const byte NO_ANSWER = 0xFF;

        protected HMIMain m_HMI;

        public ExternalMessageInterface(HMIMain hmi)
        {
            m_HMI = hmi;
        }

        #region Request
        /// <summary>
        /// Sends a request and returns the result that follows the error code in the answer.
        /// </summary>
        /// <param name="error">the drive's error code, NO_ANSWER when there is no answer</param>
        /// <returns>the result; null when the drive does not answer or gives an error</returns>
        protected byte[] Request(HMIPrimitives primitive, HMIGlobalObjects obj, byte[] data, ref byte error)
        {
            HMIMessage answer = m_HMI.SendMessage(new HMIMessage((byte)primitive, (ushort)obj, data), true);
            // An empty data field has no error code, and an answer from another object does not
            // belong to this request; both count as no answer.
            if (answer == null || answer.Object != (ushort)obj || answer.DataField.Length == 0)
            {
                error = NO_ANSWER;
                ReportError("No answer from the drive to a request to " + obj + ".", EMIErrorType.Critical);
                return null;
            }
            error = answer.DataField[0];
            if (error != 0)
            {
                ReportError("The drive answered a request to " + obj + " with error " + error + ".", EMIErrorType.Warning);
                return null;
            }
            // An answer with only the error code gives an empty array, so null always means
            // failure.
            byte[] result = new byte[answer.DataField.Length - 1];
            Array.Copy(answer.DataField, 1, result, 0, result.Length);
            return result;
        }

        protected void ReportError(string message, EMIErrorType type)
        {
            // With no subscriber, the error is not reported anywhere.
            if (ErrorReceivedEvent != null)
            {
                ErrorReceivedEvent(this, message, type);
            }
        }
        #endregion

        #region Encoding
        protected static readonly Encoding TextEncoding = Encoding.GetEncoding("iso-8859-1");

        /// <summary>The text as sent: ISO-8859-1 and a 0 byte.</summary>
        protected static byte[] GetText(string text)
        {
            // "ab" gives 61 62 00. Characters outside ISO-8859-1 are sent as '?'.
            return TextEncoding.GetBytes(text + "\0");
        }

        protected static void PutNumber(byte[] buffer, int offset, uint value, int size)
        {
            for (int i = 0; i < size; i++)
            {
                // For size 1 to 4: value 0x1234 with size 2 gives 12 34.
                buffer[offset + i] = (byte)(value >> (8 * (size - 1 - i)));
            }
        }

        protected static uint GetNumber(byte[] buffer, int offset, int size)
        {
            uint value = 0;
            for (int i = 0; i < size; i++)
            {
                // The inverse of PutNumber: 12 34 gives 0x1234. Beyond 4 bytes, the leading bytes
                // are shifted out.
                value = (value << 8) | buffer[offset + i];
            }
            return value;
        }

        protected static byte[] Join(byte[] head, byte[] tail)
        {
            // head comes first, then tail.
            byte[] bytes = new byte[head.Length + tail.Length];
            head.CopyTo(bytes, 0);
            tail.CopyTo(bytes, head.Length);
            return bytes;
        }
        #endregion
    }
}
