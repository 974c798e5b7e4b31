namespace CommInterfaces
{
    /// <summary>
    /// A connection to the memory of a device (or to a memory image) that DPC reads and writes.
    /// </summary>
    public interface IMemoryConnection
    {
        void open();
        void close();

        /// <summary>Reads length bytes from address into data.</summary>
        void read(uint address, uint length, byte[] data);
        /// <summary>
        /// Counterpart of read: length bytes of data go to address.
        /// </summary>
        void write(uint address, uint length, byte[] data);

        /// <summary>Signs dataLength bytes from dataAddress and stores the signature at macAddress.</summary>
        bool sign(uint dataAddress, uint dataLength, uint macAddress);
    }
}
