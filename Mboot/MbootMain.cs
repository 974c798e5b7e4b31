/*
 * Runs a boot-loader link over an IDataLinkLayer. The link's DataReceived handler queues raw
 * chunks into m_receiveBuffer, and a receiver thread drains them into its own byte list. Depending
 * on m_receiverMode, that thread either parses transport frames through MessageParser and raises
 * frame or error events, or looks for handshake and HMI null frames and stores the latest one in
 * m_receivedSpecialFrame. SendMessage queues TransportFrames that a transmitter thread serialises
 * and hands to the link. ResetAndHandShake runs on the caller's thread, switching the receiver
 * into handshake mode and polling m_receivedSpecialFrame while a 10 ms timer advances
 * m_resetTimer; Close aborts both threads, disposes the timer and detaches and closes the link.
 */
using System;
using CommInterfaces;
using Serial;
using CommUtils;
using System.Threading;
using System.Collections.Generic;
using System.IO.Ports;

namespace Mboot
{
    public class MbootMain : IProtocolLayer
    {
        #region Events

        /// <summary>
        /// Raised from the receiver thread once a command frame has been parsed and matched to a
        /// script command definition; level and type come from the enclosing transport frame.
        /// </summary>
        public delegate void MbootSriptCommandFrameEventHandler(object sender, byte level, byte type, ScriptCommandFrame scFrame);
        public event MbootSriptCommandFrameEventHandler SriptCommandFrameReceivedEvent;

        /// <summary>
        /// Raised from the receiver thread for each data frame whose checksum matches; level and
        /// type come from the enclosing transport frame.
        /// </summary>
        public delegate void MbootDataFrameEventHandler(object sender, byte level, byte type, DataFrame dFrame);
        public event MbootDataFrameEventHandler DataFrameReceivedEvent;

        /// <summary>
        /// Raised for every transport frame whose checksum matches, before its payload is parsed,
        /// including frames of type 0x45 that get no further parsing.
        /// </summary>
        public delegate void MbootTransportFrameEventHandler(object sender, TransportFrame tFrame);
        public event MbootTransportFrameEventHandler TransportFrameReceivedEvent;

        /// <summary>
        /// Receives a ParserCodes value cast to int, for any parse failure other than an incomplete
        /// frame.
        /// </summary>
        public delegate void MbootErrorEventHandler(object sender, int errorcode);
        public event MbootErrorEventHandler ErrorReceivedEvent;

        public event MbootLogicDebugInfoEventDelegate MbootDebugInfoEvent;

        #endregion

		#region Variables

		/// <summary>
		/// Gates the hex dumps in LogTransmitted and LogReceived; ResetAndHandShake sets it to true
		/// again.
		/// </summary>
		private bool m_logAllData = true;

        /// <summary>
        /// Selects how the receiver thread reads its byte list: as transport frames, or as the raw
        /// handshake and null frames checked by CheckForHSorNull.
        /// </summary>
        private enum receiverMode
        {
            NormalOperation,
            ResetAndHandshake
        };

        /// <summary>
        /// Written by the receiver thread in handshake mode, then read and reset to NoFrame by
        /// ResetAndHandShake on the caller's thread, so each special frame is acted on once.
        /// </summary>
        private MessageParser.receivedType m_receivedSpecialFrame = MessageParser.receivedType.NoFrame;
        private receiverMode m_receiverMode;

        private Thread m_receiverThread;
        private Thread m_transmitterThread;
		
        private IDataLinkLayer m_commLink;
        private CommandXMLParser m_commandParser;

        private MessageParser m_messageParser;


        /// <summary>
        /// Filled by DataReceived on the link's event thread and drained by the receiver thread;
        /// each entry is one byte array as delivered by the link.
        /// </summary>
        private CommUtils.MessageBuffer m_receiveBuffer = new CommUtils.MessageBuffer();
        /// <summary>
        /// Holds TransportFrame objects queued by SendMessage until the transmitter thread sends
        /// them in order.
        /// </summary>
        private CommUtils.MessageBuffer m_transmitBuffer = new CommUtils.MessageBuffer();


        /// <summary>
        /// Each of these counters gains 10 on every tick of m_MbootTimer, so they approximate the
        /// milliseconds elapsed since they were last zeroed.
        /// </summary>
        private uint m_handShakeTimer;
        private uint m_messageSentCounter;
        private uint m_resetTimer;

        private TimerCallback m_MbootTimerCallback;
        private Timer m_MbootTimer;
        #endregion

       #region Public methods
        
        #region MbootMain
        /// <summary>
        /// Loads command definitions from commandFilePath, starts both worker threads and the
        /// timer, hooks the link events and opens the port. On any failure it stops the threads,
        /// unhooks the events and throws a new exception carrying the original message.
        /// </summary>
        public MbootMain(IDataLinkLayer communicationLink, string commandFilePath)
		{                      
            try
            {   
			    m_commandParser = new CommandXMLParser(commandFilePath);
                m_messageParser = new MessageParser(m_commandParser);

                m_receiverThread = new Thread(ReceiverThread);
                m_transmitterThread = new Thread(TransmitterThread);

                m_receiverThread.Start();
                m_transmitterThread.Start();

                m_MbootTimerCallback = new TimerCallback(MbootTimerEvent);
                m_MbootTimer = new Timer(m_MbootTimerCallback);
                // Due time 0 and period 10 ms: the first tick comes at once and then one every 10
                // ms, which is what makes the counters read as milliseconds.
                m_MbootTimer.Change(0, 10);
                
                m_commLink = communicationLink;
			    m_commLink.DataReceivedEvent += new System.EventHandler(DataReceived);
			    m_commLink.ErrorReceivedEvent += new System.EventHandler(ErrorReceived);

                // The link type is matched by its full type name; only a serial link gets its baud
                // rate forced to 9600 before the port is opened, and other links open with their
                // current settings.
                if (m_commLink.GetCommType().ToString() == "Serial.SerialComm")
                {
                    SerialPortSettings settings = (SerialPortSettings)m_commLink.GetSettings();
                    settings.BaudRate = 9600;
                    m_commLink.EditSettings(settings);
                }
                m_commLink.OpenPort();
            }
            catch (Exception ex)
            {
                // Threads and timer may already be running when the failure comes, so they are
                // stopped before rethrowing.
                CloseThreads();           
                if (m_commLink != null)
                {
                    // Removing a new delegate built from the same method and target unhooks the
                    // handler added above, because delegate removal compares by method and target.
                    m_commLink.DataReceivedEvent -= new System.EventHandler(DataReceived);
                    m_commLink.ErrorReceivedEvent -= new System.EventHandler(ErrorReceived);
                }
                throw new Exception(ex.Message); 
            }
		}
        #endregion
        #region MbootTimerEvent
        /// <summary>
        /// Runs on a thread-pool thread once per tick; the uint counters wrap only after about 49
        /// days of ticking without being reset.
        /// </summary>
        private void MbootTimerEvent(object obj)
        {
            m_handShakeTimer += 10;
            m_resetTimer += 10;
            m_messageSentCounter += 10;
        }
        #endregion
        #region ReceiverThread
        /// <summary>
        /// Loops until aborted. It first moves every queued chunk into messageBuffer, sleeps 3 ms
        /// and retries when nothing is buffered, and otherwise handles one step of the current mode
        /// before sleeping 2 ms. Bytes not consumed stay in messageBuffer across iterations and
        /// across mode changes, so a frame split over several chunks is parsed once the rest
        /// arrives.
        /// </summary>
        private void ReceiverThread()
        {
            int receiveResult;

            // Local to this thread, so it outlives single chunks; SendMessage clears only
            // m_receiveBuffer, not this list.
            List<byte> messageBuffer = new List<byte>();
            byte typeOfApplicationFrame;

            TransportFrame tFrame = null;
            CommandFrame cFrame = null;
            ScriptCommandFrame scFrame = null;
            DataFrame dFrame = null;

            MessageParser.receivedType receivedSpecialFrameType;

            while (true)
            {
                byte[] received = null;

                // Draining until Next returns null keeps chunk order and lets one pass see every
                // byte received so far.
                do
                {
                    received = (byte[])m_receiveBuffer.Next();

                    if (received != null)
                    {
                        foreach (byte data in received)
                        {
                            messageBuffer.Add(data);
                        }
                    }
                } while (received != null);

                if (messageBuffer.Count == 0)
                {
                    Thread.Sleep(3);
                    continue;
                }


                switch (m_receiverMode)
                {
                    #region NormalOperation
                    case receiverMode.NormalOperation:
                        // Consumes at most one transport frame per pass; FrameNotComplete leaves
                        // the bytes in place and raises nothing, so the thread simply waits for
                        // more data.
                        receiveResult = m_messageParser.GetNextTransportFrame(messageBuffer, ref tFrame);

                        if (receiveResult == (int)ParserCodes.FrameOK)
                        {
                            if (TransportFrameReceivedEvent != null)
                            {
                                TransportFrameReceivedEvent(this, tFrame);
                            }
                            // Frames of this type carry no application payload to parse and have
                            // already been reported through TransportFrameReceivedEvent.
                            if (tFrame.Type == 0x45) //No Ack (0x45 = 'E' type in ASCII) 
                            {
                                continue;
                            }

                            // The first payload byte selects the application frame kind; any value
                            // other than the two handled below is reported as FrameError.
                            typeOfApplicationFrame = m_messageParser.GetApplicationFrameType(tFrame.Data);

                            switch (typeOfApplicationFrame)
                            {
                                case 0x43: //Command frame
                                    receiveResult = m_messageParser.GetCommandFrame(tFrame.Data, ref cFrame);
                                    break;

                                case 0x44: //Data frame
                                    receiveResult = m_messageParser.GetDataFrame(tFrame.Data, ref dFrame);
                                    break;

                                default:
                                    receiveResult = (int)ParserCodes.FrameError;
                                    break;
                            }    

                            if (receiveResult == (int)ParserCodes.FrameOK)
                            {
                                if (typeOfApplicationFrame == 0x43)
                                {
                                    // A command frame is reported only once its command value maps
                                    // to a definition; otherwise the result becomes
                                    // CommandFrameNotSupported and goes to ErrorReceivedEvent.
                                    receiveResult = m_messageParser.GetScriptCommandFrame(cFrame, ref scFrame);

                                    if (receiveResult == (int)ParserCodes.FrameOK)
                                    {
                                        if (SriptCommandFrameReceivedEvent != null)
                                        {
                                            SriptCommandFrameReceivedEvent(this, tFrame.Level, tFrame.Type, scFrame);
                                        }
                                    }
                                }
                                else if (typeOfApplicationFrame == 0x44)
                                {
                                    if (receiveResult == (int)ParserCodes.FrameOK)
                                    {
                                        if (DataFrameReceivedEvent != null)
                                        {
                                            DataFrameReceivedEvent(this, tFrame.Level, tFrame.Type, dFrame);
                                        }
                                    }
                                }
                            }
                            // Covers every failure after the transport frame itself was valid: an
                            // unknown type, a bad data or command frame, or an unsupported
                            // command.
                            if (receiveResult != (int)ParserCodes.FrameOK)
                            {
                                if (ErrorReceivedEvent != null)
                                {
                                    ErrorReceivedEvent(this, receiveResult);
                                }
                            }
                        }
                        else if (receiveResult != (int)ParserCodes.FrameNotComplete) //Error occured
                        {
                            // Transport-level failures such as FrameError after the list was
                            // emptied of leading bytes, or CRCError, are reported here; in both
                            // cases the offending bytes have already been removed from the list.
                            if (ErrorReceivedEvent != null)
                            {
                                ErrorReceivedEvent(this, receiveResult);
                            }
                        }
                        break;
                    #endregion
                    #region ResetAndHandshake
                    case receiverMode.ResetAndHandshake:

                        receivedSpecialFrameType = MessageParser.receivedType.NoFrame;
                        
                        // Any matched handshake or null frame is removed from messageBuffer by the
                        // parser; unmatched bytes stay and are checked again on the next pass.
                        receivedSpecialFrameType = m_messageParser.CheckForHSorNull(messageBuffer);

                        if (receivedSpecialFrameType != MessageParser.receivedType.NoFrame)
                        {
                            // Only the latest match is kept; a second match before
                            // ResetAndHandShake consumes the first overwrites it.
                            m_receivedSpecialFrame = receivedSpecialFrameType;
                            LogDebugInfo("Received " + receivedSpecialFrameType.ToString() + ".");
                        }
                        break;
                    #endregion
                }
                Thread.Sleep(2);
            }
        }
        #endregion
        #region TransmitterThread
        /// <summary>
        /// Loops until aborted, sending one queued frame per pass with a 2 ms pause, so frames go
        /// out in the order SendMessage queued them.
        /// </summary>
        private void TransmitterThread()
		{
			while (true)
			{
				TransportFrame tFrame = (TransportFrame)m_transmitBuffer.Next();

                if (tFrame != null)
				{
					// The frame is serialised through TransportFrame.GetFrameAsByteArray and
					// wrapped as a media message for the link.
					IMediaMessage frame = new MbootFrame(tFrame.GetFrameAsByteArray());

					m_commLink.Transmit(frame);

                    LogTransmitted(frame);
				}
				Thread.Sleep(2);
			}
		}
        #endregion
        #region CloseThreads
        /// <summary>
        /// Aborts each worker thread unless it is already aborted, then disposes the timer; called
        /// by both the constructor's failure path and Close.
        /// </summary>
        private void CloseThreads()
        {
            if (m_receiverThread != null &&
                m_receiverThread.ThreadState != ThreadState.Aborted)
                m_receiverThread.Abort();
            if (m_transmitterThread != null &&
                m_transmitterThread.ThreadState != ThreadState.Aborted)
                m_transmitterThread.Abort(); 
            if (m_MbootTimer != null)
                m_MbootTimer.Dispose();
        }
        #endregion
        #region LogTransmitted
        /// <summary>
        /// Writes the bytes as two-digit uppercase hex, each followed by a space; for example,
        /// bytes 0x01 and 0xAB give "Transmitted bytes [2]: 01 AB ".
        /// </summary>
        private void LogTransmitted(IMediaMessage message)
        {
            if ( m_logAllData && (message != null))
            {
                byte[] dataField = message.DataField;
                string temp = "Transmitted bytes ["+ dataField.Length +"]: ";
                for ( int i = 0;i < dataField.Length ; i++ )
                {
                    temp += (dataField[i].ToString("X2") + " ");
                }
                LogDebugInfo(temp);
            }
        }
        #endregion
        #region LogReceived
        /// <summary>
        /// Same format as LogTransmitted; DataReceived calls it for each non-empty chunk just after
        /// queuing that chunk.
        /// </summary>
        private void LogReceived(byte[] message)
        {
            if (m_logAllData && (message != null))
            {
                byte[] dataField = message;
                string temp = "Received bytes [" + dataField.Length + "]: ";
                for (int i = 0; i < dataField.Length; i++)
                {
                    temp += (dataField[i].ToString("X2") + " ");
                }
                LogDebugInfo(temp);
            }
        }
       #endregion
        #region LogDebugInfo
        /// <summary>
        /// Every debug line goes out through MbootDebugInfoEvent with the prefix "Mboot: "; with no
        /// subscriber the text is dropped.
        /// </summary>
        protected void LogDebugInfo(String info)
        {
            if (MbootDebugInfoEvent != null)
                MbootDebugInfoEvent(this,"Mboot: " + info);
        }
       #endregion
        #region SendMessage
        /// <summary>
        /// Zeroes m_messageSentCounter and drops any chunks still waiting in m_receiveBuffer, then
        /// queues the frame for the transmitter thread. Bytes already moved into the receiver
        /// thread's own list are kept.
        /// </summary>
        public void SendMessage(TransportFrame Message)
        {
            m_messageSentCounter = 0;

            if (m_receiveBuffer.Count > 0)
            {
                LogDebugInfo("Cleared data from receive buffer.");
                m_receiveBuffer.Clear();
            }

            m_transmitBuffer.Add(Message);
        }

        #endregion
        #region Close
        /// <summary>
        /// Called when the program is closing.
        /// </summary>
        public void Close()
        {
            CloseThreads();
            
            if (m_commLink != null)
            {
                m_commLink.DataReceivedEvent -= new System.EventHandler(DataReceived);
                m_commLink.ErrorReceivedEvent -= new System.EventHandler(ErrorReceived);
                m_commLink.ClosePort();
            }            
        }
        #endregion
        #region SendReset
         #region ChangeHostBaudRate
        /// <summary>
        /// Parses baudRate as a decimal integer and applies it only when the link is a serial link;
        /// any failure, including a parse failure, is rethrown with a prefixed message.
        /// </summary>
        public void ChangeHostBaudRate(string baudRate)
        {
            try
            {
                int rate = 0;

                if (!Int32.TryParse(baudRate, out rate))
                    throw new Exception("Failed to parse new baud rate for host.");

                if (m_commLink.GetCommType().ToString() == "Serial.SerialComm")
                {
                    SerialPortSettings settings = (SerialPortSettings)m_commLink.GetSettings();
                    settings.BaudRate = rate;
                    m_commLink.EditSettings(settings);
               }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to change host baud rate. Reason: " + ex.Message);
            }
        }
        #endregion
        /// <summary>
        /// Writes a fixed reset sequence for "HMI" or "MPI" straight to the link, bypassing the
        /// transmit queue and transport framing; any other string sends nothing.
        /// </summary>
        public void SendReset(string resetCommand)
        {
            if (resetCommand == "HMI")
            {
                LogDebugInfo("Sending HMI reset.");
                byte[] resetCmd = {0x10, 0x02, 0xA0, 0x0A, 0x00, 0x01, 0x10, 0x03, 0x9D };
                IMediaMessage msg = new MbootFrame(resetCmd);
                m_commLink.Transmit(msg);
                LogTransmitted(msg);
            }
            else if (resetCommand == "MPI")
            {
                LogDebugInfo("Sending MPI reset.");
                byte[] resetCmd = { 0x00, 0x02, 0x00, 0x00, 0x02, 0x0E, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x4A };
                IMediaMessage msg = new MbootFrame(resetCmd);
                m_commLink.Transmit(msg);
                LogTransmitted(msg);            
            }
        }
        #endregion
		#region ResetAndHandShake
		/// <summary>
		/// Runs on the caller's thread and blocks until the handshake succeeds or m_resetTimer
		/// reaches timeoutInMs; since the timer adds 10 per tick, a timeout of 2000 allows about
		/// 200 ticks. Whatever the result, the receiver is put back into NormalOperation before
		/// returning.
		/// </summary>
		public bool ResetAndHandShake(string resetCommand, int timeoutInMs)
        {
            m_logAllData = true;
            
            // Zeroing the timer and the shared frame before switching mode means no earlier frame
            // or elapsed time counts toward this attempt.
            m_resetTimer = 0;
            m_receivedSpecialFrame = MessageParser.receivedType.NoFrame;
            m_receiverMode = receiverMode.ResetAndHandshake;

            LogDebugInfo("Reset & handshake. Reset command: " + resetCommand);
            
            if (resetCommand == "HMI")
            {
                /*
                 * HMI searches for the boot loader will inform about its availability in three phases:
                 * - it will send ACK received from host PC
                 * - it will send NULL
                 * - it will send NULL
                 * In case no NULL messages are received from the BOOT LOADER program
                 * the entire procedure must be repeated.
                 * After certain time the first message will be send on host's port within 1 second after
                 * power-up or reset.
				 * 
				 * THE FIRST NULL MSG SEEMS TO BE 0x10 0x02 0x00 0x10 0x03 0x08
				 */
                bool first = false;
                // first records that one null message has been answered with ACK. The next null
                // triggers the HMI reset and clears the flag, so a later pair of nulls repeats the
                // cycle. The start-up and confirmation frames are handled whatever the flag says.
                while (m_resetTimer < timeoutInMs)
                {
                    if (!first)
                    {
                        if (m_receivedSpecialFrame == MessageParser.receivedType.HMIMNull ||
                            m_receivedSpecialFrame == MessageParser.receivedType.HMINXNull)
                        {
                            LogDebugInfo("Received first HMI null message.");
                            m_receivedSpecialFrame = MessageParser.receivedType.NoFrame;
                            first = true;
                            LogDebugInfo("Sending ACK.");
                            // DLE ACK answers the first null message.
                            byte[] send = { (byte)ProtocolSpecificCharacters.DLE, (byte)ProtocolSpecificCharacters.ACK };
                            IMediaMessage ack = new MbootFrame(send);
                            m_commLink.Transmit(ack);
                            LogTransmitted(ack);

                            // Wait a bit to flush the response from HMI to ACK
                            Thread.Sleep(40);

                            continue;
                        }
                    }
                    if (first)
                    {
                        if (m_receivedSpecialFrame == MessageParser.receivedType.HMIMNull ||
                            m_receivedSpecialFrame == MessageParser.receivedType.HMINXNull)
                        {
                            LogDebugInfo("Received second HMI null message.");
                            m_receivedSpecialFrame = MessageParser.receivedType.NoFrame;
                            first = false;
                            // The reset goes out directly through SendReset, not through the
                            // transmit queue.
                            SendReset(resetCommand);
                            continue; 
                        }
                    }
                    if (m_receivedSpecialFrame == MessageParser.receivedType.BootLoaderStartUpFrame)
                    {
                        LogDebugInfo("Received boot loader start up frame.");
                        m_receivedSpecialFrame = MessageParser.receivedType.NoFrame;
                        LogDebugInfo("Sending enter boot loader request frame.");
                        // DLE DC1 is the enter-boot-loader request; success is then signalled by
                        // the confirmation frame checked below.
                        byte[] send = { (byte)ProtocolSpecificCharacters.DLE, (byte)ProtocolSpecificCharacters.DC1 };
                        IMediaMessage ack = new MbootFrame(send);
                        m_commLink.Transmit(ack);
                        LogTransmitted(ack);
                    }
                    else
                    {
                        if (m_receivedSpecialFrame == MessageParser.receivedType.EnteredBootLoaderConfirmationFrame)
                        {
                            LogDebugInfo("Received entered boot loader confirmation frame.");
                            m_receivedSpecialFrame = MessageParser.receivedType.NoFrame;
                            // Wait a bit to flush the response from HMI to EnterBootLoader
                            Thread.Sleep(40);
                            // The receiver stays in handshake mode during the 40 ms pause and only
                            // then goes back to transport-frame parsing.
                            m_receiverMode = receiverMode.NormalOperation;
                            return true;
                        }
                        // A 1 ms sleep keeps this polling loop from spinning at full speed while
                        // the receiver thread updates the shared frame.
                        Thread.Sleep(1);
                    }
                }
            }
            else
            {
                // Only "MPI" gets a reset sent here; any other non-HMI string waits for the boot
                // loader's start-up frame without sending one.
                if (resetCommand == "MPI")
                    SendReset(resetCommand);
                while (m_resetTimer < timeoutInMs)
                {
                    // Same start-up and confirmation steps as the HMI path, without the
                    // null-message exchange.
                    if (m_receivedSpecialFrame == MessageParser.receivedType.BootLoaderStartUpFrame)
                    {
                        LogDebugInfo("Received boot loader start up frame.");
                        m_receivedSpecialFrame = MessageParser.receivedType.NoFrame;
                        LogDebugInfo("Sending enter boot loader request frame.");
                        byte[] send = { (byte)ProtocolSpecificCharacters.DLE, (byte)ProtocolSpecificCharacters.DC1 };
                        IMediaMessage ack = new MbootFrame(send);
                        m_commLink.Transmit(ack);
                        LogTransmitted(ack);
                    }
                    else
                    {
                        if (m_receivedSpecialFrame == MessageParser.receivedType.EnteredBootLoaderConfirmationFrame)
                        {
                            LogDebugInfo("Received entered boot loader confirmation frame.");
                            m_receivedSpecialFrame = MessageParser.receivedType.NoFrame;
                            // Wait a bit to flush the response from HMI to EnterBootLoader
                            Thread.Sleep(40);
                            m_receiverMode = receiverMode.NormalOperation;
                            return true;
                        }
                        Thread.Sleep(1);
                    }
                }                
            }
            // Reached only when the timer passes timeoutInMs without a confirmation frame.
            LogDebugInfo("Reset & handshake failed.");
            m_receiverMode = receiverMode.NormalOperation;
            return false;
        }
		#endregion

        #endregion

        #region Public properties
        #region CommLinkObject
        public CommInterfaces.IDataLinkLayer CommLinkObject
        {
            get
            {
                return this.m_commLink;
            }
        }
        #endregion
        #region GetMode
        /// <summary>
        /// Returns the constant 0 regardless of state.
        /// </summary>
        public int GetMode()
		{
			return 0;
		}
		#endregion
        #region GetSriptCommandFrame
        /// <summary>
        /// Both overloads build a fresh frame from the command definitions loaded in the
        /// constructor, one by command name and one by numeric command value.
        /// </summary>
        public ScriptCommandFrame GetSriptCommandFrame(string name)
        {
            return m_commandParser.GenerateFrame(name);
        }
        public ScriptCommandFrame GetSriptCommandFrame(ushort value)
        {
            return m_commandParser.GenerateFrame(value);
        }
        #endregion
        #endregion

		#region Private methods

		#region ErrorReceived
        /// <summary>
        /// Only serial-port errors are logged; other error arguments are ignored, and nothing
        /// reaches ErrorReceivedEvent from here.
        /// </summary>
        private void ErrorReceived(object sender, System.EventArgs e)
        {
            if (e is SerialErrorReceivedEventArgs)
            {
                LogDebugInfo("Serial port error " + ((SerialErrorReceivedEventArgs)e).EventType);
            }
        }
        #endregion
        #region DataReceived
        /// <summary>
        /// Runs on the link's event thread; null or empty reads are dropped, so the receiver thread
        /// only ever sees non-empty chunks.
        /// </summary>
        private void DataReceived(object sender, System.EventArgs e)
        {
            byte[] data = m_commLink.GetReceivedMessage();

            if (data != null && data.Length > 0)
            {
                m_receiveBuffer.Add(data);
                LogReceived(data);
            }
        }
        #endregion
        #region EndWriteCallback
        /// <summary>
        /// Finishes an asynchronous write held in a State object, rewinds the stream and starts
        /// reading the same bytes back into ReadArray, with EndReadCallback as the completion.
        /// </summary>
        private static void EndWriteCallback(IAsyncResult asyncResult)
        {
            State iarState = (State)asyncResult.AsyncState;
            System.IO.FileStream fStream = iarState.FStream;

            fStream.EndWrite(asyncResult);

            // Move the file pointer back to the beginning.
            fStream.Position = 0;

            // Begin reading the data that was written to the file.
            asyncResult = fStream.BeginRead(iarState.ReadArray, 0,
                iarState.ReadArray.Length,
                new AsyncCallback(EndReadCallback), iarState);
        }
        #endregion
        #region EndReadCallback
        /// <summary>
        /// Compares the read-back bytes with WriteArray. On the first mismatch it closes the stream
        /// and throws; otherwise it closes the stream and sets ManualEvent.
        /// </summary>
        private static void EndReadCallback(IAsyncResult asyncResult)
        {
            State iarState = (State)asyncResult.AsyncState;
            int bytes = iarState.FStream.EndRead(asyncResult);
            int intCount = 0;
         
            // Compare to verify everything is written to the file.
            while (intCount < bytes)
            {
                // intCount is advanced inside the comparison, so each pass checks one byte and the
                // loop ends after bytes comparisons.
                if (iarState.ReadArray[intCount] !=
                    iarState.WriteArray[intCount++])
                {
                    iarState.FStream.Close();
                    throw new Exception("Error writing data to the temporary folder.");
                }
            }

            iarState.FStream.Close();

            iarState.ManualEvent.Set();
        }
        #endregion

        #endregion
        #region CRCUsed
        /// <summary>
        /// Forwards to MessageParser, where it only decides whether command-frame checksums are
        /// compared; transport and data-frame checksums are always compared.
        /// </summary>
        public bool CRCUsed
        {
            set
            {
                m_messageParser.CRCUsed = value;
            }
            get
            {
                return m_messageParser.CRCUsed;
            }
        }
        #endregion
    }
}
