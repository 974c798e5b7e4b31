using System;

namespace CommInterfaces
{
    /// <summary>
    /// Raised by a data link with a text that describes a communication error.
    /// </summary>
    public delegate void ErrorEventDelegate(object sender, string info);

    /// <summary>
    /// A data link (serial port, TCP/IP socket) that carries the bytes of a protocol layer.
    /// </summary>
    public interface IDataLinkLayer
    {
        /// <summary>Raised when bytes have arrived; the handler fetches them with GetReceivedMessage.</summary>
        event EventHandler DataReceivedEvent;

        /// <summary>Raised on a port error; a serial link passes the SerialErrorReceivedEventArgs on.</summary>
        event EventHandler ErrorReceivedEvent;

        /// <summary>
        /// Unlike ErrorReceivedEvent, this event passes the error to its handlers as text, through
        /// ErrorEventDelegate.
        /// </summary>
        event ErrorEventDelegate ErrorInfoEvent;

        Type GetCommType();
        object GetSettings();
        void EditSettings(object settings);
        void OpenPort();
        void ClosePort();
        /// <summary>
        /// IMediaMessage exposes only DataField, so those bytes are all a link can read from the
        /// message.
        /// </summary>
        void Transmit(IMediaMessage message);

        /// <summary>Returns the bytes received since the last call (null when there are none).</summary>
        byte[] GetReceivedMessage();
    }
}
