using System;
using Mboot;

namespace MbootLogic
{
	/// <summary>
	/// Contains all application specific methods, to the boardtester.
	/// </summary>
	public class BoardTesterInterface : AbstractMbootLogic
	{
		/// <summary>
		/// Initializes new instance of the class
		/// </summary>
		/// <param name="instance">Mboot instance.</param>
		public BoardTesterInterface(MbootMain instance) : base(instance)
		{
		}
		
		/// <summary>
		/// Does a boardtest read.
		/// </summary>
		/// <param name="type">Type to read.</param>
		/// <param name="index">Index to read.</param>
		/// <returns>Hardware test value.</returns>
		public uint BoardTesterRead(ushort type, uint index)
		{
			// BoardTesterRead sends Type and Index as decimal text. It accepts only a
			// BL_RESPONSE_BOARD_TEST_READ frame as the answer.
			ScriptCommandFrame sendFrame = null;
			ScriptCommandFrame receiveFrame = null;
			
			sendFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_BOARD_TEST_READ");
			sendFrame.EditParameter("Type", type.ToString());
			sendFrame.EditParameter("Index", index.ToString());
			
			// Send returns null when no answer arrives, and that is reported as a timeout.
			receiveFrame = this.Send(sendFrame);
			if (receiveFrame == null)
			{
				throw new Exception("Timeout.");
			}
			if (receiveFrame.Name.Equals("BL_RESPONSE_BOARD_TEST_READ") == false)
			{
				throw new Exception("Unexpected answer.");
			}
			// Value comes back as text and is parsed as a decimal uint. Non-numeric or
			// out-of-range text throws here.
			return Convert.ToUInt32(receiveFrame.GetParameterAsString("Value"));
		}
		
		/// <summary>
		/// Does a boardtest write.
		/// </summary>
		/// <param name="type">Type to write.</param>
		/// <param name="index">Index to write.</param>
		/// <param name="value">Value to write.</param>
		public void BoardTesterWrite(ushort type, uint index, uint value)
		{
			ScriptCommandFrame sendFrame = null;
			ScriptCommandFrame receiveFrame = null;
			
			sendFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_BOARD_TEST_WRITE");
			
			sendFrame.EditParameter("Type", type.ToString());
			sendFrame.EditParameter("Index", index.ToString());
			sendFrame.EditParameter("Value", value.ToString());
			
			receiveFrame = this.Send(sendFrame);
			if (receiveFrame == null)
			{
				throw new Exception("Timeout.");
			}
			// Only BL_RESPONSE_OK counts as success. Any other frame means the write failed.
			if (receiveFrame.Name.Equals("BL_RESPONSE_OK") == false)
			{
				throw new Exception("Could not write value.");
			}
		}
		
		/// <summary>
		/// Connects to M-Boot, using the loader binary of the given file if a filepath is set.
		/// </summary>
		/// <param name="loaderFilePath">Filepath to the loader, can be string.empty.</param>
		/// <param name="route">Route to the loader binary.</param>
		/// <param name="loaderPath">Path of the loader (S1,S2,Boot).</param>
		/// <param name="loaderAddress">Jumpaddress of the loader (if S2 or Boot).</param>
		/// <param name="key">Encryption string.</param>
		/// <param name="resetCommand">Command to be sent, to reset the device</param>
		public void BoardTesterConnect(string loaderFilePath, string route,
			string loaderPath, string loaderAddress, string key, string resetCommand)
		{
			byte[] loaderBinary;
			
			// Only an empty string selects connecting without a loader binary, and then Connect
			// receives null.
			if (loaderFilePath != string.Empty)
			{
				loaderBinary = this.GetFileData(loaderFilePath);
				this.Connect(loaderBinary, route, loaderPath, loaderAddress, key, resetCommand);
			}
			else
			{
				this.Connect(null, route, loaderPath, loaderAddress, key, resetCommand);
			}
		}

		/// <summary>
		/// Reads out the file of the filepath. Returns file data as byte-array.
		/// </summary>
		/// <param name="filePath">Filepath to the file to be read.</param>
		/// <returns>File data in a byte-array.</returns>
		private byte[] GetFileData(string filePath)
		{
			using (System.Threading.ManualResetEvent manualEvent = new
				System.Threading.ManualResetEvent(false))
			{
				// The stream is opened for asynchronous I/O (last argument true) with a 4096-byte
				// buffer. Other readers may share the file while it is open.
				System.IO.FileStream fStream = new System.IO.FileStream(filePath,
					System.IO.FileMode.Open,
					System.IO.FileAccess.Read,
					System.IO.FileShare.Read,
					4096, true);
				// The buffer is sized to the whole file and filled by a single BeginRead.
				byte[] readArray = new byte[fStream.Length];
				try
				{
					fStream.BeginRead(readArray, 0, readArray.Length, new AsyncCallback(EndReadCallback),
						new State(fStream, readArray, manualEvent));
				}
				catch
				{
					// If BeginRead itself throws, the callback never runs, so the stream is closed
					// here and the event is never waited on.
					fStream.Close();
					throw;
				}
				// Blocks until EndReadCallback sets the event.
				manualEvent.WaitOne();
				return readArray;
			}
		}

		/// <summary>
		/// EndReadCallback method for reading.
		/// </summary>
		/// <param name="asyncResult">AsyncResult containing readbytecount.</param>
		private static void EndReadCallback(IAsyncResult asyncResult)
		{
			// State carries the stream, the buffer and the event that were passed to BeginRead.
			State asyncState = (State)asyncResult.AsyncState;
			int byteCount = asyncState.FStream.EndRead(asyncResult);
			int i = 0;
			// Both return paths close the stream and then set the event.
			while (i < byteCount)
			{
				if (asyncState.ReadArray[i] != asyncState.WriteArray[i++])
				{
					asyncState.FStream.Close();
					asyncState.ManualEvent.Set();
					return;
				}
			}

			asyncState.FStream.Close();
			asyncState.ManualEvent.Set();
		}
	}
}
