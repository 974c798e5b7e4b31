namespace HMI
{
    /// <summary>
    /// Kinds of HMI frames (the FrameType of HMIEventArgs).
    /// </summary>
    public enum HMIFrames : byte
    {
        /// <summary>A frame with a wrong checksum or an unknown control byte.</summary>
        UNDEFINED = 0,
        /// <summary>A block of a message that more blocks follow (control byte 0xC0).</summary>
        BLOCK = 1,
        /// <summary>The last (or only) block of a message (control byte 0xA0).</summary>
        LASTBLOCK = 2,
        /// <summary>Null frame of the host (master): control byte 0x80, data 00 00.</summary>
        NULL_M = 3,
        /// <summary>Null frame of the drive (NX): control byte 0x80, data 00.</summary>
        NULL_NX = 4,
        /// <summary>DLE ACK (10 06): frame received with the right checksum.</summary>
        POS_ACK = 5,
        /// <summary>DLE NAK (10 15): frame received with a wrong checksum, to be sent again.</summary>
        NEG_ACK = 6
    }

    /// <summary>
    /// The first byte of an HMI message.
    /// </summary>
    public enum HMIPrimitives : byte
    {
        /// <summary>The host reads from the object; the drive answers with ANSWER_M.</summary>
        READ_NX = 0x09,
        /// <summary>The host writes to the object; no answer.</summary>
        WRITE_NX = 0x0A,
        /// <summary>The host writes to the object; the drive answers with ANSWER_M.</summary>
        WRITE_NX_R = 0x0B,
        /// <summary>The drive's answer to the master.</summary>
        ANSWER_M = 0x0C
    }

    /// <summary>
    /// The objects of the drive an HMI message is addressed to (bytes 1-2 of the message, high byte first).
    /// </summary>
    public enum HMIGlobalObjects : ushort
    {
        /// <summary>The application: READ_NX gives the identification, WRITE_NX without data restarts the drive.</summary>
        PLC_OBJECT = 0x0001,
        /// <summary>Variables by address.</summary>
        PARAMETER_ACCESS_OBJECT = 0x0002,
        /// <summary>
        /// Sent as the two bytes 00 03 after the primitive byte.
        /// </summary>
        KEYPAD_OBJECT = 0x0003,
        /// <summary>The drive's file system.</summary>
        FILE_OBJECT = 0x0004,
        /// <summary>Data tables.</summary>
        DATATABLE_OBJECT = 0x0005,
        /// <summary>
        /// Sent as the two bytes 00 06 after the primitive byte.
        /// </summary>
        DATALOGGER_OBJECT = 0x0006
    }
}
