using System;
using Mboot;

namespace MbootLogic
{
	/// <summary>
	/// Representing the BootInfo frame that is sent, when connected to M-Boot.
	/// </summary>
	public class BootInfo
	{
		/// <summary>
		/// These fields are assigned only in the constructor and exposed through get-only
		/// properties.
		/// </summary>
		private ushort m_ID;
		private byte m_version;
		private byte m_channels;
		private ushort m_commBufferSize;
		private bool m_encryptedReception;
		private bool m_encryptedResponses;
		private bool m_CRC16;
		private bool m_relaying;
		private bool m_changeableBaudrate;
		private bool m_fileSystem;
		private byte m_encryptionBlockSize;
		private ushort m_minimumVersion;
		private ushort m_genericVersion;
		
		/// <summary>
		/// Initializes new instance of the BootInfo class.
		/// </summary>
		/// <param name="bootInfoFrame">ScriptCommandFrame containing BootInfo information.</param>
		public BootInfo(ScriptCommandFrame bootInfoFrame)
		{
			// Every failure below is rethrown as a plain Exception carrying only the inner
			// message. That includes a wrong frame name and a value too large for its field, such
			// as a Version above 255.
			try
			{
				if (bootInfoFrame.Name != "BL_RESPONSE_BOOT_INFO")
				{
					throw new Exception("Not bootinfo frame.");
				}
				
				// Numeric parameters arrive as decimal text. Convert throws on non-numeric text
				// and on overflow.
				m_ID = Convert.ToUInt16(bootInfoFrame.GetParameterAsString("ID"));
				m_version = Convert.ToByte(bootInfoFrame.GetParameterAsString("Version"));
				m_channels = Convert.ToByte(bootInfoFrame.GetParameterAsString("Channels"));
				m_commBufferSize = Convert.ToUInt16(bootInfoFrame.GetParameterAsString("Communication buffer size"));
				
				// A flag becomes true only when the parameter text is exactly "1". "0" or any
				// other text leaves it false.
				if (bootInfoFrame.GetParameterAsString("Encrypted reception") == "1")
				{
					m_encryptedReception = true;
				}
				
				if (bootInfoFrame.GetParameterAsString("Encrypted responses") == "1")
				{
					m_encryptedResponses = true;
				}
				
				if (bootInfoFrame.GetParameterAsString("CRC16") == "1")
				{
					m_CRC16 = true;
				}
				
				if (bootInfoFrame.GetParameterAsString("Relaying") == "1")
				{
					m_relaying = true;
				}
				
				if (bootInfoFrame.GetParameterAsString("Changeable baud rate") == "1")
				{
					m_changeableBaudrate = true;
				}
				
				if (bootInfoFrame.GetParameterAsString("File system") == "1")
				{
					m_fileSystem = true;
				}
				
				m_encryptionBlockSize = Convert.ToByte(bootInfoFrame.GetParameterAsString("Encryption block size"));
				m_minimumVersion = Convert.ToUInt16(bootInfoFrame.GetParameterAsString("Minimum version"));
				m_genericVersion = Convert.ToUInt16(bootInfoFrame.GetParameterAsString("M-boot generic version"));
			}
			catch (Exception exc)
			{
				throw new Exception("Error initializing BootInfo. Message: " + exc.Message);
			}
		}
		
		/// <summary>
		/// Gets identifier.
		/// </summary>
		public ushort ID
		{
			get { return m_ID; }
		}
		
		/// <summary>
		/// Gets version
		/// </summary>
		public byte Version
		{
			get { return m_version; }
		}
		
		/// <summary>
		/// Gets number of channels.
		/// </summary>
		public byte Channels
		{
			get { return m_channels; }
		}
		
		/// <summary>
		/// Gets size of the bytes of the communication buffer.
		/// </summary>
		public ushort CommunicationBufferSize
		{
			get { return m_commBufferSize; }
		}
		
		/// <summary>
		/// Gets is encrypted reception.
		/// </summary>
		public bool EncryptedReception
		{
			get { return m_encryptedReception; }
		}
		
		/// <summary>
		/// Gets is encrypted response.
		/// </summary>
		public bool EncryptedResponses
		{
			get { return m_encryptedResponses; }
		}
		
		/// <summary>
		/// Gets is CRC16.
		/// </summary>
		public bool CRC16
		{
			get { return m_CRC16; }
		}
		
		/// <summary>
		/// Gets is relaying.
		/// </summary>
		public bool Relaying
		{
			get { return m_relaying; }
		}
		
		/// <summary>
		/// Gets is changeable baud-rate.
		/// </summary>
		public bool ChangeableBaudrate
		{
			get { return m_changeableBaudrate; }
		}
		
		/// <summary>
		/// Gets is filesystem.
		/// </summary>
		public bool FileSystem
		{
			get { return m_fileSystem; }
		}
		
		/// <summary>
		/// Gets encryption blocksize.
		/// </summary>
		public byte EncryptionBlockSize
		{
			get { return m_encryptionBlockSize; }
		}
		
		/// <summary>
		/// Gets minimum version necessary, of M-Boot.logic
		/// </summary>
		public ushort MinimumVersion
		{
			get { return m_minimumVersion; }
		}
		
		/// <summary>
		/// Gets M-Boot.logic version.
		/// </summary>
		public ushort GenericVersion
		{
			get { return m_genericVersion; }
		}
	}
}
