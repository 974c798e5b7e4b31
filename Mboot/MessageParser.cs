/*
 * Parses the receiver thread's byte list and the payloads inside it into protocol frames.
 * CheckForHSorNull serves the handshake phase, spotting boot-loader control pairs and HMI null
 * messages. In normal operation, GetNextTransportFrame, GetApplicationFrameType, GetDataFrame or
 * GetCommandFrame, and GetScriptCommandFrame are applied in that order, each returning a
 * ParserCodes value as int and handing the frame out through a ref parameter. Matched bytes are
 * removed from the shared list, so unmatched or incomplete data stays for the next call, and the
 * command definitions given to the constructor turn a command value into a named, typed parameter
 * set.
 */
using System;
using System.Collections.Generic;
using CommUtils;

namespace Mboot
{
    #region MessageParser
    public class MessageParser
	{
        /// <summary>
        /// Result of CheckForHSorNull; NoFrame means nothing has been recognised yet.
        /// </summary>
        public enum receivedType
        {
            BootLoaderStartUpFrame,
            EnteredBootLoaderConfirmationFrame,
            HMIMNull,
            HMINXNull,
            NoFrame
        }

        #region Variables
        private CommandXMLParser m_commandParser;
        /// <summary>
        /// When false, command-frame checksums are parsed but not compared.
        /// </summary>
        private bool m_CRCUsed = false;
        private IECTypeConverter m_converter = new IECTypeConverter();
        #endregion
        #region Constructor
        public MessageParser(CommandXMLParser commandParser)
		{
			m_commandParser = commandParser;
		}
        #endregion
        #region CheckForHSorNull
        /// <summary>
        /// Expects a non-empty list, which the receiver thread provides. It drops bytes before the
        /// first DLE, then looks anywhere in the rest for a DLE followed by SYN or DC2, and only if
        /// neither is found for a 7- or 8-byte HMI null message. The first match is removed and
        /// returned; NoFrame leaves the remaining bytes for the next call.
        /// </summary>
        public receivedType CheckForHSorNull(List<byte> messageBuffer)
        {
            receivedType returnValue = MessageParser.receivedType.NoFrame; ;

            /*
             * Check if handshake OK frame is received from the boot loader.
             * 
             * Check if NULL-message is received from HMI.
             */
            lock (messageBuffer)
	        {
                // Remove garbage from buffer
                while (messageBuffer[0] != (byte)ProtocolSpecificCharacters.DLE)
                {
                    // Remove deletes the first element equal to the value at index 0, which is
                    // that element itself.
                    messageBuffer.Remove(messageBuffer[0]);
                    if (messageBuffer.Count == 0)
                    {
                        return MessageParser.receivedType.NoFrame;
                    }
                }
                
                byte prev = 0;
                // Taken after the leading bytes are dropped; every match returns at once, so this
                // count is never used after the list shrinks.
                int bufferLen = messageBuffer.Count;
                receivedType receivedFrame = MessageParser.receivedType.NoFrame;

                // Check if DLE STX or DLE ACK is in the buffer, remove it
                for (int i = 0; i < bufferLen; i++)
                {
                    
                    if (prev == (byte)ProtocolSpecificCharacters.DLE)
                    {
                        if (messageBuffer[i] == (byte)ProtocolSpecificCharacters.SYN)
                        {
                            receivedFrame = MessageParser.receivedType.BootLoaderStartUpFrame;
                            // Removes the DLE at i - 1 and the SYN at i.
                            messageBuffer.RemoveRange(i - 1, 2);
                            break;
                        }
                        else if (messageBuffer[i] == (byte)ProtocolSpecificCharacters.DC2)
                        {
                            messageBuffer.RemoveRange(i - 1, 2);
                            return MessageParser.receivedType.EnteredBootLoaderConfirmationFrame;
                        }
                    }
                    prev = messageBuffer[i];
                }
                
                // Possible handshake OK or whatnot frame received
                if (receivedFrame != MessageParser.receivedType.NoFrame)
                {
                    return receivedFrame;
                }
                
                // See if there is any HMI null messages
                for (int i = 7; i <= bufferLen; i++)
                { 
                    if (messageBuffer[i-7] == 0x10 &&
                        messageBuffer[i-6] == 0x02 &&
                        (messageBuffer[i-5] & 0x80) != 0 &&
                        messageBuffer[i-4] == 0x00 &&
                        (messageBuffer[i-3] == 0x00 || messageBuffer[i - 3] == 0x10) &&
                        (messageBuffer[i - 2] == 0x10 || messageBuffer[i - 2] == 0x03))
                    {
                        // With 0x03 in the sixth slot the message is 7 bytes long and is removed
                        // as HMINXNull; for example, 10 02 80 00 00 03 xx drops all seven bytes,
                        // including xx.
                        if (messageBuffer[i - 2] == 0x03)
                        {
                            messageBuffer.RemoveRange(i - 7, 7);
                            return receivedType.HMINXNull;
                        }
                        else if (messageBuffer[i - 1] == 0x03 && bufferLen - i > 0)
                        {
                            messageBuffer.RemoveRange(i - 7, 8);
                            return receivedType.HMIMNull;
                        }
                    }
                }
            }
            return returnValue;
        }
        #endregion
        #region GetNextTransportFrame
        /// <summary>
        /// Expects a non-empty list. The layout is a type byte, a level byte, a big-endian 16-bit
        /// data length, the data and one checksum byte, so a frame takes length + 5 bytes; for
        /// example, length bytes 00 03 need 8 bytes in the list.
        /// </summary>
        public int GetNextTransportFrame(List<byte> messageBuffer, ref TransportFrame transportFrame)
        {
            #region Remove garbage from buffer 
            // Leading bytes are dropped until one of the two accepted type bytes comes first; if
            // that empties the list the result is FrameError, not FrameNotComplete.
            while (messageBuffer[0] != 0x50 //P as PI search
                && messageBuffer[0] != 0x45) //E as No reply to last
            {
                messageBuffer.Remove(messageBuffer[0]);
                if (messageBuffer.Count == 0)
                {
                    return (int)ParserCodes.FrameError;
                }              
            }
            #endregion

            #region Check if we have minimum amount of data
            // Five bytes is a frame with no data: the four header bytes plus the checksum.
            if (messageBuffer.Count < 5)
            {
                return (int)ParserCodes.FrameNotComplete;
            }
            #endregion

            #region Create transportframe
            int index = 0;
            byte type = messageBuffer[index++];
            byte level = messageBuffer[index++];
            UInt16 length = new UInt16();
            length = (UInt16)(messageBuffer[index++] << 8);
            length += messageBuffer[index++];

            #region Check if the buffer contains complete message
            // The length is read before this check, but nothing is removed until the whole frame
            // is present, so an incomplete frame is retried intact.
            if (messageBuffer.Count < (length + 5))
            {
                return (int)ParserCodes.FrameNotComplete;
            }
            #endregion
            byte[] data = new byte[length];
           
            for (int i = 0; i < length; i++)
            {               
                data[i] = messageBuffer[index++];
            }

            byte receivedChecksum = messageBuffer[index];

            transportFrame = new TransportFrame(type, level, data); 

            // Clear the processed message from the queue
            for (int i = 0; i < (length + 5); i++)
            {
                // The frame is removed before its checksum is checked, so a frame with a bad
                // checksum is dropped rather than retried; transportFrame is still set in that
                // case.
                messageBuffer.Remove(messageBuffer[0]);
            }

            #endregion

            #region Check if checksum is ok
            // The expected checksum comes from the TransportFrame built from type, level and data,
            // and is compared with the received byte.
            if (receivedChecksum != transportFrame.Checksum)
            {
                return (int)ParserCodes.CRCError;
            }
            #endregion
        
            return (int)ParserCodes.FrameOK;
        }
        #endregion
        #region GetApplicationFrameType
        /// <summary>
        /// The application frame kind is the first payload byte, which GetCommandFrame and
        /// GetDataFrame then skip as message mode.
        /// </summary>
        public byte GetApplicationFrameType(byte[] frame)
        {
            return frame[0];
        }
        #endregion
        #region GetDataFrame
        /// <summary>
        /// The layout is a mode byte, a block number, a big-endian 32-bit address, a big-endian
        /// 16-bit length, the data and a big-endian 16-bit checksum; 10 bytes is that layout with
        /// no data. For example, address bytes 00 01 02 03 give 0x00010203. The checksum is always
        /// compared, whatever CRCUsed says.
        /// </summary>
        public int GetDataFrame(byte[] transportFrameData, ref DataFrame frame)
        {
            // Check minimum lenght
            if (transportFrameData.Length < 10)
            {
                return (int)ParserCodes.FrameError;
            }

            uint counter = 0;

            // Message mode [0] unused for now
            counter++;
            byte blockNumber = transportFrameData[counter++];
            uint address = (uint)(transportFrameData[counter++] << 24);
            address += (uint)(transportFrameData[counter++] << 16);
            address += (uint)(transportFrameData[counter++] << 8);
            address += transportFrameData[counter++];

            ushort length = (UInt16)(transportFrameData[counter++] << 8);
            length += transportFrameData[counter++];

            byte[] data = new byte[length];

            for (int i = 0; i < length; i++)
            {
                data[i] = transportFrameData[counter++];
            }

            ushort checksum = (UInt16)(transportFrameData[counter++] << 8);
            checksum += transportFrameData[counter];

            frame = new DataFrame(blockNumber, address, data, false);
            
            if (checksum != frame.Checksum)
            {
                return (int)ParserCodes.CRCError;
            }
            return (int)ParserCodes.FrameOK;
        }
        #endregion
        #region GetCommandFrame
        /// <summary>
        /// The layout is a mode byte, a big-endian 16-bit command value, one length byte, the data
        /// and a big-endian 16-bit checksum, so 6 bytes is the empty case.
        /// </summary>
        public int GetCommandFrame(byte[] transportFrameData, ref CommandFrame frame)
        {
            // Check minimum lenght
            if (transportFrameData.Length < 6)
            {
                return (int)ParserCodes.FrameError;
            }

            uint counter = 0;

            // Message mode [0] unused for now
            counter++;

            ushort value = (UInt16)(transportFrameData[counter++] << 8);
            value += transportFrameData[counter++];

            // A length larger than the bytes left after this field minus the 2 checksum bytes
            // gives FrameError; counter is 4 after this read, so a 10-byte payload allows at most
            // 4 data bytes.
            byte length = transportFrameData[counter++];

            // Check if all data bytes are found
            if (length > (transportFrameData.Length - counter - 2))
            {
                return (int)ParserCodes.FrameError;
            }

            byte[] data = new byte[length];

            for (int i = 0; i < length; i++)
            {
                data[i] = transportFrameData[counter++];
            }

            ushort checksum = (UInt16)(transportFrameData[counter++] << 8);
            checksum += transportFrameData[counter];

            // The frame is rebuilt from value and data; GetFrameAsByteArray is called before
            // Checksum is read, and its array is not used.
            frame = new CommandFrame(value, data, false);
            frame.GetFrameAsByteArray();
            if (m_CRCUsed && checksum != frame.Checksum)
            {
                return (int)ParserCodes.CRCError;
            }
            return (int)ParserCodes.FrameOK;
        }
        #endregion
        #region GetScriptCommandFrame
        /// <summary>
        /// Looks up a fresh script frame for the command value and reports CommandFrameNotSupported
        /// if the lookup throws. It then fills each parameter, in list order, from the command data
        /// at that parameter's offset. A non-string parameter that would run past the data stops
        /// the filling, leaving the rest at their template values, and the result is still FrameOK.
        /// </summary>
        public int GetScriptCommandFrame(CommandFrame cFrame, ref ScriptCommandFrame scFrame)
        {  
            try
            {
                scFrame = m_commandParser.GenerateFrame(cFrame.Command);
            }
            catch (Exception e)
            {
                string error = e.Message;
                return (int)ParserCodes.CommandFrameNotSupported;
            }

            ushort place = 0;
            
            foreach (CommandParameter param in scFrame.Parameters)
            {
                place = (ushort)param.Offset;

                if ((param.IECType != (byte)CommInterfaces.IEC1131Types.WSTRING) &&
                    ((place + param.Length) > cFrame.Data.Length))
                {
                    break;
                }

                if (param.IECType == (byte)CommInterfaces.IEC1131Types.BIT)
                {
                    // The integer part of Offset picks the byte and its first decimal digit picks
                    // the bit: an Offset of 3.5 gives byte 3, bit 5, mask 0x20.
                    byte temp = (byte)(param.Offset * 10 % 10);
                    temp = (byte)(1 << temp);

                    if ((cFrame.Data[place] & temp) != 0)
                    {
                        // BIT values are stored as the ints 1 or 0, while other types are stored
                        // as byte arrays or strings.
                        param.Value =  1;
                    }
                    else
                    {
                        param.Value = 0;
                    }
                }
                else if (param.IECType == (byte) CommInterfaces.IEC1131Types.ARRAY_OF_BYTES )
                {
                    // A Length of 0 means the array runs to the end of the command data.
                    if (param.Length == 0)
                    {
                        byte[] bytes = new byte[cFrame.Data.Length - place];
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            bytes[i] = cFrame.Data[place++];
                        }
                        param.Value = bytes;
                    }
                    else
                    {
                        byte[] bytes = new byte[param.Length];
                        for (int i = 0; i < bytes.Length; i++)
                        {
                            bytes[i] = cFrame.Data[place++];
                        }
                        param.Value = bytes;                        
                    }
                }
                else if (param.IECType == (byte)CommInterfaces.IEC1131Types.WSTRING)
                {
                    string str = string.Empty;
                    int length = 0;

                    // A WSTRING runs from its offset to the first zero byte or to the end of the
                    // data, and is not bounded by Length.
                    for (int i = place; i < cFrame.Data.Length; i++)
                    {
                        if (cFrame.Data[i] == 0)
                            break;
                        else
                            length++;
                    }

                    byte[] strBytes = new byte[length];

                    for (int i = 0; i < length; i++)
                    {
                        strBytes[i] = cFrame.Data[place++];
                    }

                    m_converter.ConvertToType(strBytes, param.IECType, ref str);

                    param.Value = str;
                }
                else
                {
                    byte[] bytes = new byte[param.Length];

                    //Revert byteorder from little endian to big is not of type string
                    string str = string.Empty;
                    
                        // Bytes are copied in reverse, so data 34 12 at the offset becomes 12 34
                        // before conversion.
                        for (int i = (param.Length-1); i >= 0; i--)
                        {
                            bytes[i] = cFrame.Data[place++];
                        }                       

                    m_converter.ConvertToType(bytes, param.IECType, ref str);
                    param.Value = str;                   
                }
            }
            return (int)ParserCodes.FrameOK;
        }
        #endregion

        #region CRCUsed
        public bool CRCUsed
        {
            get
            {
                return m_CRCUsed;
            }
            set
            {
                m_CRCUsed = value;
            }

        }
        #endregion        
    }
    #endregion
}
