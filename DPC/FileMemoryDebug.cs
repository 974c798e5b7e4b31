/*
 * Stands in for device memory with a file on disk, implementing the same IMemoryConnection. Every
 * read loads the whole file and copies out a range. Every write loads the whole file, patches the
 * range and rewrites the file. A write must fit inside the existing file, so the file never grows.
 * open and close do nothing, and sign returns true without reading or changing the file.
 */
using System;
using CommInterfaces;
using System.IO;

namespace DPC
{
    public class FileMemoryDebug : IMemoryConnection
    {
        string m_filePath;

        // Constructors

        public FileMemoryDebug(string filePath)
        {
            m_filePath = filePath;
        }

        // Implement IMemoryConnection

        // open connection

        public void open()
        {
            // no need for open

        }

        // Get file data

        byte[] getFileData(string path)
        {
            try
            {
                // Loads the whole file one byte at a time. The file is opened fresh on every read
                // and write.
                FileStream tempStream = new FileStream(path, FileMode.Open);

                byte[] tempData = new byte[tempStream.Length];
                for (int i = 0; i < tempStream.Length; i++)
                {
                    tempData[i] = (byte)tempStream.ReadByte();
                }

                tempStream.Close();

                return tempData;
            }
            catch (Exception e)
            {
                throw new Exception("Failed to open file. " + e.Message);
            }
        }

        // close connection

        public void close()
        {
            // no need for close
        }

        // read debug

        public void read(UInt32 address, UInt32 length, byte[] data)
        {
            try
            {
                byte[] tempData = getFileData(m_filePath);

                // The range must lie fully inside the file. For example, reading 8 bytes at
                // address 96 needs a file of at least 104 bytes.
                if (address + length > tempData.Length)
                    throw new Exception("Index out of memory range.");

                if (length > data.Length)
                    throw new Exception("Length size bigger than actual data size.");

                int j = 0;

                // Copies file bytes address to address+length-1 into data[0] onward.
                for (int i = (int)address; i < length + address; i++)
                {
                    data[j] = tempData[i];
                    j++;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Failed to read from file. " + e.Message);
            }
        }

        // write debug

        public void write(UInt32 address, UInt32 length, byte[] data)
        {
            try
            {
                byte[] tempData = getFileData(m_filePath);

                // Rejects writes past the end of the file, so the file's size always stays the
                // same.
                if (address + length > tempData.Length)
                    throw new Exception("Index out of memory range.");

                if (length > data.Length)
                    throw new Exception("Length size bigger than actual data size.");

                for (int i = 0; i < length; i++)
                {
                    tempData[address + i] = data[i];
                }

                // write the streamdata to a file

                FileStream tempStream = new FileStream(m_filePath, FileMode.Create);
                tempStream.Write(tempData, 0, tempData.Length);

                // Zeroes only the local copy after it has been written. The file is unaffected.
                Array.Clear(tempData, 0, tempData.Length);

                tempStream.Close();
            }
            catch (Exception e)
            {
                throw new Exception("Failed to write into file. " + e.Message);
            }
        }

        /// <summary>
        /// Always reports success and computes no MAC, so signing through this connection leaves
        /// memory unchanged.
        /// </summary>
        public bool sign(UInt32 dataAddress, UInt32 dataLength, UInt32 macAddress)
        {
            return true;
        } 

    }
}
