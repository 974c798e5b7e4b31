using System;
using Mboot;
using CommInterfaces;

namespace MbootLogic
{
	/// <summary>
	/// Contains the memory connection methods.
	/// </summary>
	internal class MbootMemory : IMemoryConnection
	{
		private AbstractMbootLogic m_MbootLogic;
		/// <summary>
		/// Used as the memory area when the one-argument constructor is chosen; every read and
		/// write passes it on unchanged.
		/// </summary>
		private byte m_memoryArea = 0xFF;
		
		public MbootMemory(AbstractMbootLogic MbootLogic)
		{
			this.m_MbootLogic = MbootLogic;
		}
		
		public MbootMemory(AbstractMbootLogic MbootLogic, byte memoryArea)
		{
			this.m_MbootLogic = MbootLogic;
			this.m_memoryArea = memoryArea;
		}
		
		/// <summary>
		/// Opens the memory connection.
		/// </summary>
		public void open()
		{
		}
		
		/// <summary>
		/// Closes the memory connection.
		/// </summary>
		public void close()
		{
		}
		
		/// <summary>
		/// Memory Inteface Read function
		/// </summary>
		/// <param name="address">Address to read at</param>
		/// <param name="length">Length of area (Bytes)</param>
		/// <param name="data">Bytearray of read data</param>
		public void read(uint address, uint length, byte[] data)
		{
			// Checked before the transfer, so a short buffer never reaches the device; a longer
			// buffer is allowed.
			if (data.Length < (long)length)
			{
				throw new Exception("Data-array too small.");
			}
			byte[] readArray;
			m_MbootLogic.Read(this.m_memoryArea, address, length, out readArray);
			// Copies exactly length bytes into the start of data, leaving any extra bytes
			// untouched; throws if readArray is shorter than length.
			Array.Copy(readArray, data, length);
		}
		
		/// <summary>
		/// Memory Inteface Write function
		/// </summary>
		/// <param name="address">Address to write at</param>
		/// <param name="length">Length of area (Bytes)</param>
		/// <param name="data">Bytearray of write data</param>		
		public void write(uint address, uint length, byte[] data)
		{
			if (data.Length < (long)length)
			{
				throw new Exception("Data-array too small.");
			}
			this.m_MbootLogic.Write(this.m_memoryArea, address, length, data);
		}
		
		/// <summary>
		/// Memory Inteface Sign function
		/// </summary>
		/// <param name="dataAddress">Start address of area</param>
		/// <param name="dataLength">Length of area (Bytes)</param>
		/// <param name="macAddress">Address of calculated MAC</param>
		public bool sign(uint dataAddress, uint dataLength, uint macAddress)
		{
			// Unlike read and write, this call does not pass the memory area.
			return m_MbootLogic.Sign(dataAddress, dataLength, macAddress);
		}
	}
}
