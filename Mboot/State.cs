/*
 * Holds what a callback of an asynchronous write and read-back of a file needs: the stream, the
 * bytes written, a buffer for reading them back and an event to signal when done.
 */
using System.IO;
using System.Threading;

namespace Mboot
{
    /// <summary>
    /// Carries the state of an asynchronous file write and read-back (FileStream.BeginWrite/BeginRead).
    /// </summary>
    public class State
    {
        private FileStream m_fStream;
        private byte[] m_writeArray;
        private byte[] m_readArray;
        private ManualResetEvent m_manualEvent;

        public State(FileStream fStream, byte[] writeArray, ManualResetEvent manualEvent)
        {
            m_fStream = fStream;
            m_writeArray = writeArray;
            m_manualEvent = manualEvent;
            // The read buffer has the length of the written bytes, so the read-back covers exactly
            // what was written. A null writeArray throws here.
            m_readArray = new byte[writeArray.Length];
        }

        public FileStream FStream
        {
            get { return m_fStream; }
        }

        public byte[] WriteArray
        {
            get { return m_writeArray; }
        }

        public byte[] ReadArray
        {
            get { return m_readArray; }
        }

        public ManualResetEvent ManualEvent
        {
            get { return m_manualEvent; }
        }
    }
}
