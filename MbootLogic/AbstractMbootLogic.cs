/*
 * Runs a bootloader session over a MbootMain link. It connects by reset and handshake, opens a
 * chain of relays along a dotted route, negotiates baud rates at each level, and then reads,
 * writes, signs and loads files as script-command frames. Every Send overload ends in the
 * synchronized Send(TransportFrame, uint, string). That overload transmits a frame and polls
 * fields that the MbootMain event handlers fill in, retrying on timeout. A periodic timer advances
 * the send and online counters shared with Send, marks the link offline after m_MbootTimeout of
 * silence, and can send keep-alive queries. Boot info cached per relay level decides CRC use and
 * chunk sizes, so Connect must run before Read, Write or Sign.
 */
namespace MbootLogic {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Runtime.CompilerServices;
    using System.Threading;
    using CommInterfaces;
    using Mboot;

    /// <summary>
    /// Base class for bootloader sessions; subclasses reach the link, the current level, the boot
    /// info cache, Send and Send_File through protected members.
    /// </summary>
    public abstract class AbstractMbootLogic
    {
        /// <summary>
        /// Relay level that commands are addressed to, with 0 as the directly connected node;
        /// OpenRelay raises it, CloseRelay lowers it, and TestBaudRate/ChangeBaudRate lower it by
        /// one around a channel 254 send and then restore it.
        /// </summary>
        protected byte m_currentLevel;

        private bool m_debug;
        /// <summary>
        /// Scratch text reused by Send to build the hex dump of each sent and received frame.
        /// </summary>
        private string m_debugStr = string.Empty;
        /// <summary>
        /// Backing delegate of MbootDebugInfoEvent, changed only inside the synchronized add/remove
        /// accessors.
        /// </summary>
        private MbootLogicDebugInfoEventDelegate DebugInfoEvent;
        /// <summary>
        /// Route segments as produced by ParseRoute; entry i is the channel that was opened to
        /// reach level i, and entry 0 is never parsed as a number.
        /// </summary>
        private List<string> m_currentRoute = new List<string>();
        /// <summary>
        /// Per-attempt timeout in ms used by every Send overload that takes no explicit timeout;
        /// exposed as TimeoutInMs.
        /// </summary>
        private uint m_sendTimeout = 8000;
        private uint m_relayWaitTime = 1000; // Wait-time between OpenRelay and GetBootInfo-call
        private uint m_relayOpenAttemps = 10; // How many time GetBootInfo is called after OpenRelay call.
        private uint m_relayRetrys = 2; // How many times OpenRelay is called on a channel.
        protected uint m_baudrateChangeWaitTime = 2000; // Wait-time between baudratechange (_SET_BAUD_RATE) and MbootConfigurator.ChangeHostBaudRate-call on MbootConfigurator side.
        /// <summary>
        /// Set after the level 0 baud rate has been raised once; no shown code clears it, so later
        /// routes of this instance skip raising level 0 again, even after Close.
        /// </summary>
        private bool m_levelZeroBRraised;
        private uint m_connectTimeout = 15000; // Wait-time between command BL_RESPONSE_START_OK and RESPONSE_HANDSHAKE_OK after sending BL_COMMAND_START_LOADER, normally 15s
        private bool m_keepAlive = false; // Use KeepAlive or not.
        /// <summary>
        /// Send raises this temporarily when a caller asks for a longer wait, and the timer
        /// compares the online counter against it.
        /// </summary>
        private uint m_MbootTimeout = 9000; // Micro controller is before going into reset certain time period after sending last frame from the PC. Certain extra guard time added.
        /// <summary>
        /// Sleep step in ms for the waiting loops; each step also reports progress, so a 2000 ms
        /// wait gives 20 updates.
        /// </summary>
        private uint m_progressBarStep = 100;
        /// <summary>
        /// True while Connect runs; it suppresses keep-alives and lets MbootMain debug text through
        /// before the link is online. It starts true.
        /// </summary>
        private bool m_MbootIsConnecting = true;

        /// <summary>
        /// Milliseconds since the last frame or error arrived; the timer adds to it, and GoOnline
        /// and the receive handlers reset it.
        /// </summary>
        private uint m_onlineTimeoutCounter;
        private bool m_MbootIsOnline;

        protected MbootMain m_Mboot;

        /// <summary>
        /// Timer period and the amount added to both counters on each tick, so every timeout in
        /// this class is counted in steps of this size.
        /// </summary>
        private uint m_timerTick = 100;
        private TimerCallback m_MbootLogicTimerCallback;
        private Timer m_MbootLogicTimer;

        /// <summary>
        /// Milliseconds since Send last transmitted, advanced by the timer; Send polls it to end a
        /// wait, and the keep-alive check reads it.
        /// </summary>
        private uint m_sendTimer;

        /// <summary>
        /// Maximum number of attempts Send makes for one frame before it gives up.
        /// </summary>
        private int m_resendCount = 5;

        /// <summary>
        /// Last received script frame with its level and type, written by
        /// MbootScriptCommandReceived and read by the polling loop in Send.
        /// </summary>
        private ScriptCommandFrame m_receivedScFrame;
        private byte m_receivedScFrameLevel;
        private byte m_receivedScFrameType;

        /// <summary>
        /// BootInfo per relay level. The keys are byte values, because a boxed int key would not
        /// match a boxed byte, so every lookup must use a byte.
        /// </summary>
        protected Hashtable m_bootInfoTable = new Hashtable();

        /// <summary>
        /// Progress state, written only through UpdateFileLoadingStatus; max and now are in
        /// whatever unit the caller passes (bytes, ms or seconds).
        /// </summary>
        protected bool m_file_loading;
        protected string m_file_loadStatus = string.Empty;
        protected uint m_file_statusMax;
        protected uint m_file_statusNow;

        /// <summary>
        /// Upper limit for candidate baud rates; the default of UInt32.MaxValue lets every
        /// candidate through.
        /// </summary>
        private uint m_maxBaudRate = 0xFFFFFFFF;

        /// <summary>
        /// The Synchronized accessors lock on this instance, the same lock the core Send holds, so
        /// subscribing waits while a command is in flight.
        /// </summary>
        public event MbootLogicDebugInfoEventDelegate MbootDebugInfoEvent {
            [ MethodImpl( MethodImplOptions.Synchronized ) ]
            add {
                this.DebugInfoEvent += value;
            }
            [ MethodImpl( MethodImplOptions.Synchronized ) ]
            remove {
                this.DebugInfoEvent -= value;
            }
        }

        /// <summary>
        /// Memory area last set on the target; -1 means unknown and forces the next Read or Write
        /// to send SET_MEMORY_AREA first.
        /// </summary>
        protected int m_memoryArea = -1;

        /// <summary>
        /// Starts the timer at once with no delay. The callback only touches m_Mboot when
        /// keep-alive is on and the link is online, which is false at this point. Then four
        /// MbootMain events are hooked.
        /// </summary>
        public AbstractMbootLogic ( MbootMain instance ) {
            this.m_MbootLogicTimerCallback = new TimerCallback( this.MbootLogicTimerEvent );
            this.m_MbootLogicTimer = new Timer( this.m_MbootLogicTimerCallback );
            // A Timer built with only a callback does not fire until Change gives it a due time
            // and period.
            this.m_MbootLogicTimer.Change( 0, this.m_timerTick );

            this.m_Mboot = instance;
            this.m_Mboot.DataFrameReceivedEvent += new MbootMain.MbootDataFrameEventHandler( this.MbootDataReceived );
            this.m_Mboot.SriptCommandFrameReceivedEvent += new MbootMain.MbootSriptCommandFrameEventHandler( this.MbootScriptCommandReceived );
            this.m_Mboot.MbootDebugInfoEvent += new MbootLogicDebugInfoEventDelegate( this.m_Mboot_MbootDebugInfoEvent );
            this.m_Mboot.ErrorReceivedEvent += new MbootMain.MbootErrorEventHandler( this.MbootErrorReceived );
        }

        /// <summary>
        /// Each call returns a new MbootMemory bound to this session and the given area.
        /// </summary>
        public IMemoryConnection GetMemory ( byte memoryArea ) {
            return new MbootMemory( this, memoryArea );
        }

        /// <summary>
        /// Order matters: go online, then open the route (closing relays that are not shared,
        /// opening new ones and raising baud rates), then optionally load and start a loader. Any
        /// failure throws with m_MbootIsConnecting still true.
        /// </summary>
        public void Connect ( byte[] loaderFile , string route , string loaderPath , string loaderAddress , string key , string resetCommand ) {
            this.m_MbootIsConnecting = true;
            this.m_MbootLogicTimer.Change( 0 , this.m_timerTick ); // Close stops it.

            // Clears progress to 0 of 1 before the connect steps report their own values.
            this.UpdateFileLoadingStatus( true , "" , 1 , 0 );

            // GoOnline returns true at once when already online, so a second Connect reuses the
            // session and only changes the route.
            if ( !this.GoOnline( resetCommand ) ) {
                throw new Exception( "Unable to go online." );
            }

            this.OpenRoute( route );

            // A null loaderFile skips loading, so the code already running at the target stays
            // active.
            if ( loaderFile != null ) this.SendLoaderFile( loaderFile , loaderAddress , loaderPath , key );

            // Clearing this lets keep-alives run and stops MbootMain debug text once the link
            // drops.
            this.m_MbootIsConnecting = false;
        }

        /// <summary>
        /// CloseRelay lowers the level before it sends, so the loop walks down one level per pass.
        /// If a close fails, the session is marked offline and the method throws before the exit
        /// command is sent.
        /// </summary>
        public void Close () {
            if ( this.m_MbootIsOnline ) {
                while ( this.m_currentLevel > 0 ) {
                    this.LogDebugInfo( "Closing relay level " + this.m_currentLevel + "." );
                    if ( !this.CloseRelay() ) {
                        this.m_MbootIsOnline = false;
                        throw new Exception( "Unable to close relays." );
                    }
                }
                // Leave bootloader mode by sending BL_COMMAND_EXIT_BOOTLOADER command
                ScriptCommandFrame exitBootloaderFrame = this.m_Mboot.GetSriptCommandFrame("BL_COMMAND_EXIT_BOOTLOADER");
                // The reply to the exit command is not checked; the session is marked offline next
                // regardless.
                this.Send(exitBootloaderFrame);
            }
            // The timer stops here; Connect restarts it.
            this.m_MbootIsOnline = false;
            this.m_MbootLogicTimer.Change( Timeout.Infinite , Timeout.Infinite );
        }

        /// <summary>
        /// The target is read only at even addresses and even lengths. The request is widened by
        /// one byte at the head and/or tail, fetched in chunks sized to the smallest level buffer,
        /// and the padding is then cut away.
        /// </summary>
        public void Read ( byte memoryArea , uint address , uint length , out byte[] data ) {
            byte[] rData = new byte[length];
            int rIndex = 0;
            uint evenLength = length;
            uint evenAddress = address;
            data = null;

            bool addedEvenByteInHead = false;
            bool addedEvenByteInTail = false;

            // Odd address and odd length: address 5, length 3 becomes address 4, length 4 (bytes 4
            // to 7), and the result is rData[1..3], which holds bytes 5, 6 and 7.
            if ( evenAddress % 2 != 0 && evenLength % 2 != 0 ) {
                rData = new byte[evenLength + 1];
                evenAddress--;
                evenLength++;
                addedEvenByteInHead = true;
                addedEvenByteInTail = true;
            }
            else if ( evenAddress % 2 != 0 && evenLength % 2 == 0 ) {
                rData = new byte[evenLength + 2];
                evenAddress--;
                evenLength = evenLength + 2;
                addedEvenByteInHead = true;
                addedEvenByteInTail = false;
            }
            else if ( evenLength % 2 != 0 ) {
                rData = new byte[evenLength + 1];
                evenLength++;
                addedEvenByteInHead = false;
                addedEvenByteInTail = true;
            }

            // Get minimum available communication buffer size from all connected levels.
            ushort minComBufferSize = 0xFF;
            for ( byte i = 0 ; i <= this.CurrentLevel ; i++ ) {
                BootInfo bootInfo = ( BootInfo )this.m_bootInfoTable[i];
                if ( bootInfo.CommunicationBufferSize < minComBufferSize ) {
                    minComBufferSize = ( ( BootInfo )this.m_bootInfoTable[i] ).CommunicationBufferSize;
                }
            }

            // Reduce communication buffer size since read command uses two parameters (whole length of response AND array length, minus opcode).
            ushort comBufferSize = ( ushort )( minComBufferSize - 12 );

            ScriptCommandFrame memAreaFrame = null;
            ScriptCommandFrame sFrame = null;

            // The SET_MEMORY_AREA round trip is skipped when the area matches the cached one.
            if ( this.m_memoryArea != memoryArea ) {
                // Set memory area.
                memAreaFrame = this.m_Mboot.GetSriptCommandFrame( "BL_COMMAND_SET_MEMORY_AREA" );
                memAreaFrame.EditParameter( "Memory area" , memoryArea.ToString() );
                sFrame = this.Send( memAreaFrame );
                if ( sFrame == null ) throw new Exception( "Timeout while setting memory area." );
                if ( !sFrame.Name.Equals( "BL_RESPONSE_OK" ) ) throw new Exception( "Failed to set memory area." );

                this.m_memoryArea = memoryArea;
            }

            // Read
            while ( rIndex < evenLength ) {
                ScriptCommandFrame readFrame = this.m_Mboot.GetSriptCommandFrame( "BL_COMMAND_READ" );
                readFrame.EditParameter( "Address" , ( evenAddress + rIndex ).ToString() );
                if ( comBufferSize > ( evenLength - rIndex ) ) {
                    readFrame.EditParameter( "Count" , ( evenLength - rIndex ).ToString() );
                }
                else {
                    readFrame.EditParameter( "Count" , comBufferSize.ToString() );
                }
                sFrame = this.Send( readFrame );
                if ( sFrame == null ) throw new Exception( "Timeout while reading data." );
                if ( !sFrame.Name.Equals( "BL_RESPONSE_READ" ) ) throw new Exception( "Failed to read data." );
                Array.Copy( sFrame.GetParameterAsByteArray( "Data" ) , 0 , rData , rIndex , sFrame.GetParameterAsByteArray( "Data" ).Length );
                rIndex = rIndex + sFrame.GetParameterAsByteArray( "Data" ).Length;
            }
            // Strips the padding added above; with both flags set, only one byte is dropped,
            // because the widened range ends on the original last byte.
            if ( addedEvenByteInHead && !addedEvenByteInTail ) {
                data = new byte[rData.Length - 2];
                Array.Copy( rData , 1 , data , 0 , data.Length );
            }
            else if ( addedEvenByteInHead && addedEvenByteInTail ) {
                data = new byte[rData.Length - 1];
                Array.Copy( rData , 1 , data , 0 , data.Length );
            }
            else if ( addedEvenByteInTail ) {
                data = new byte[rData.Length - 1];
                Array.Copy( rData , 0 , data , 0 , data.Length );
            }
            else {
                data = rData;
            }
        }

        /// <summary>
        /// Sends one SIGN command to the current level with the three values as decimal strings; it
        /// returns true or throws and never returns false.
        /// </summary>
        public bool Sign ( uint dataAddress , uint dataLength , uint macAddress ) {
            ScriptCommandFrame signFrame = null;
            ScriptCommandFrame sFrame = null;

            // Sign
            signFrame = this.m_Mboot.GetSriptCommandFrame( "BL_COMMAND_SIGN" );
            signFrame.EditParameter( "Address" , dataAddress.ToString() );
            signFrame.EditParameter( "Length" , dataLength.ToString() );
            signFrame.EditParameter( "Destination" , macAddress.ToString() );

            sFrame = this.Send( signFrame );
            if ( sFrame == null ) throw new Exception( "Timeout while signing." );
            if ( sFrame.Name.Equals( "BL_RESPONSE_OK" ) == false ) throw new Exception( "Failed to set sign." );

            return ( true );
        }

        /// <summary>
        /// Resets the target's block counter, streams data as numbered DataFrames, and only then
        /// sends WRITE. A zero length sends no blocks but still sends WRITE; data must hold at
        /// least length bytes or Array.Copy throws.
        /// </summary>
        public void Write ( byte memoryArea , uint address , uint length , byte[] data )
            {
            uint bytesSent = 0;

            // Get minimum available communication buffer size from all connected levels.
            ushort minComBufferSize = 0xFFFF;
            for ( byte i = 0 ; i <= this.CurrentLevel ; i++ ) {
                BootInfo bootInfo = ( BootInfo )this.m_bootInfoTable[i];
                if ( bootInfo.CommunicationBufferSize < minComBufferSize ) {
                    minComBufferSize = ( ( BootInfo )this.m_bootInfoTable[i] ).CommunicationBufferSize;
                }
            }

            // Leave some room in the communication buffer for the write-command and length parameter.
            ushort comBufferSize = ( ushort )( minComBufferSize - 16 );

            // Set memory area
            ScriptCommandFrame memAreaFrame = null;
            ScriptCommandFrame sFrame = null;

            if ( this.m_memoryArea != memoryArea )
                {
                memAreaFrame = this.m_Mboot.GetSriptCommandFrame("BL_COMMAND_SET_MEMORY_AREA");
                memAreaFrame.EditParameter("Memory area" , memoryArea.ToString());
                sFrame = this.Send(memAreaFrame);
                if ( sFrame == null ) throw new Exception( "Timeout while setting memory area." );
                if ( !sFrame.Name.Equals( "BL_RESPONSE_OK" ) ) throw new Exception( "Failed to set memory area." );

                this.m_memoryArea = memoryArea;
                }

            // Reset block number
            sFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_RESET_BLOCK_NUMBER");
            sFrame = Send(sFrame);
            if (sFrame == null) throw new Exception("Timeout while resetting block number.");
            if (!sFrame.Name.Equals("BL_RESPONSE_OK")) throw new Exception("Failed to reset block number.");

            byte blockNumber = 0x00;
            while (bytesSent < length) {
                uint commandSize = 0;

                if (comBufferSize > (length - bytesSent)) commandSize = length - bytesSent;
                else commandSize = comBufferSize;

                byte[] sendData = new byte[commandSize];

                Array.Copy(data, bytesSent, sendData, 0, commandSize);
                // Each block carries its own target address (base plus bytes already sent);
                // blockNumber is a byte, so after 255 it wraps to 0.
                DataFrame dFrame = new DataFrame(blockNumber++, address + bytesSent, sendData, false);

                // Wraps the DataFrame the same way Send(DataFrame) would, addressed to the current
                // level, but without its debug line.
                sFrame = Send(new TransportFrame((byte)TransportFrameDefinitions.SCRIPT_COMMAND , this.m_currentLevel , dFrame.GetFrameAsByteArray()));
                if (sFrame == null) throw new Exception("Timeout while waiting response.");
                if (!sFrame.Name.Equals("BL_RESPONSE_BLOCK_OK")) throw new Exception("Error sending datablock " + (blockNumber - 1) + ".");

                bytesSent += commandSize;
            }

            // WRITE follows the last block; the target answers OK or the method throws.
            sFrame = this.m_Mboot.GetSriptCommandFrame("BL_COMMAND_WRITE");
            sFrame = this.Send(sFrame);
            if (sFrame == null) throw new Exception("Timeout while waiting response to write command.");
            if (!sFrame.Name.Equals("BL_RESPONSE_OK")) throw new Exception("Invalid response to write command.");

        }

        /// <summary>
        /// Resetting the online counter on success keeps the timer from marking the fresh link
        /// offline straight away; the handshake waits up to m_connectTimeout ms.
        /// </summary>
        private bool GoOnline ( string resetCommand ) {
            if ( this.m_MbootIsOnline ) return true;

            if ( this.m_Mboot.ResetAndHandShake( resetCommand, ( int )this.m_connectTimeout ) ) {
                this.m_onlineTimeoutCounter = 0;
                this.m_MbootIsOnline = true;

                return ( true );
            }
            return ( false );
        }

        /// <summary>
        /// Keeps the deepest relay shared with the current route, closes the relays beyond it, then
        /// opens the remaining hops and raises the baud rate after each one.
        /// </summary>
        private void OpenRoute ( string route ) {
            List<string> newRoute = new List<string>();
            newRoute = this.ParseRoute( route );

            int sameRouteSoFar = 0;

            if ( this.m_currentRoute.Count != 0 ) {
                // Counts the leading segments that match. For current "0.3.5" and new "0.3.7" the
                // count is 2, and the decrement turns it into level 1, the deepest shared hop;
                // level 2 is then closed.
                while ( this.m_currentRoute.Count - 1 >= sameRouteSoFar &&
                        sameRouteSoFar < newRoute.Count &&
                        newRoute[sameRouteSoFar] == this.m_currentRoute[sameRouteSoFar] ) {
                    sameRouteSoFar++;
                }

                if ( sameRouteSoFar != 0 ) sameRouteSoFar--;

                // Clamps to the actual level, for example when an earlier open failed and left the
                // level below the old route's length.
                if ( sameRouteSoFar > this.m_currentLevel ) {
                    sameRouteSoFar = this.m_currentLevel;
                }

                // CloseRelay's result is ignored here; the loop still ends because CloseRelay
                // always lowers a non-zero level.
                while ( this.m_currentLevel > sameRouteSoFar ) {
                    this.CloseRelay();
                }
            }
            this.m_currentLevel = ( byte )sameRouteSoFar;
            this.m_currentRoute = newRoute;

            // Level 0 is raised only the first time the route is rebuilt from level 0.
            if ( sameRouteSoFar == 0 && !this.m_levelZeroBRraised ) {
                this.RaiseBaudRate( sameRouteSoFar );
                this.m_levelZeroBRraised = true;
            }

            // A route of n segments needs levels 0 to n-1. "0.3.7" opens level 1 through channel 3
            // and level 2 through channel 7, with up to m_relayRetrys tries per hop before
            // throwing.
            while ( ( this.m_currentLevel + 1 ) < newRoute.Count ) {

                for ( int i = 0 ; i < this.m_relayRetrys ; i++ ) {
                    // Convert.ToByte(string) parses the segment; ParseRoute has already checked
                    // that every segment after the first fits in a byte.
                    if ( this.OpenRelay( Convert.ToByte( this.m_currentRoute[Convert.ToByte( this.m_currentLevel + 1 )] ) ) ) break;
                    if ( i == ( this.m_relayRetrys - 1 ) ) {
                        throw new Exception( "Unable to open relays." );
                    }
                    else {
                        this.LogDebugInfo( "Trying to open relay again. " + ( i + 1 ) + ". retry." );
                    }
                }

                // Change baud-rate.
                this.RaiseBaudRate( this.m_currentLevel );
            }
        }

        /// <summary>
        /// Only stores the four values; no event is raised, so any display has to read the
        /// protected fields.
        /// </summary>
        protected void UpdateFileLoadingStatus ( bool loading , string text , uint statusMax , uint statusNow ) {
            this.m_file_loading = loading;
            this.m_file_loadStatus = text;
            this.m_file_statusMax = statusMax;
            this.m_file_statusNow = statusNow;
        }

        private void SendLoaderFile ( byte[] loaderFile , string loaderAddress , string loaderPath , string key ) {
            // Send bootloader file to level zero.
            this.Send_File( loaderFile , loaderPath , key );

            // Start bootloader
            ScriptCommandFrame frame = this.m_Mboot.GetSriptCommandFrame( "BL_COMMAND_START_LOADER" );

            // Drops the two-character prefix; 4 or 8 hex digits must remain. "0x1234" gives
            // addr[0]=0x34 and addr[1]=0x12, which reassemble to 0x1234 = 4660, sent as "4660".
            loaderAddress = loaderAddress.Substring( 2 );
            uint startAddress = 0;
            byte[] addr = new byte[4];

            if ( loaderAddress.Length == 4 ) {
                addr[0] = Byte.Parse( loaderAddress.Substring( 2 , 2 ) , NumberStyles.HexNumber );
                addr[1] = Byte.Parse( loaderAddress.Substring( 0 , 2 ) , NumberStyles.HexNumber );
                addr[2] = 0;
                addr[3] = 0;
            }
            else if ( loaderAddress.Length == 8 ) {
                addr[0] = Byte.Parse( loaderAddress.Substring( 6 , 2 ) , NumberStyles.HexNumber );
                addr[1] = Byte.Parse( loaderAddress.Substring( 4 , 2 ) , NumberStyles.HexNumber );
                addr[2] = Byte.Parse( loaderAddress.Substring( 2 , 2 ) , NumberStyles.HexNumber );
                addr[3] = Byte.Parse( loaderAddress.Substring( 0 , 2 ) , NumberStyles.HexNumber );
            }
            else {
                throw new Exception( "Unable to parse loader address." );
            }

            startAddress += ( ( uint )addr[3] << 24 );
            startAddress += ( ( uint )addr[2] << 16 );
            startAddress += ( ( uint )addr[1] << 8 );
            startAddress += addr[0];

            frame.EditParameter( "Address" , Convert.ToString( startAddress ) );

            // A missing reply and a wrong reply both throw the same message.
            ScriptCommandFrame response = this.Send( frame );
            if ( response == null ) {
                throw new Exception( "Unable to start bootloader." );
            }
            else if ( response.Name != "BL_RESPONSE_OK" ) {
                throw new Exception( "Unable to start bootloader." );
            }
        }

        /// <summary>
        /// Without baud support it only waits. At level 0 it changes channel 255 and, after the
        /// wait, switches the host to the new rate. At deeper levels it changes channels 255 and
        /// 254 and leaves the host rate alone. Any exception is rethrown with only its message
        /// kept.
        /// </summary>
        private void RaiseBaudRate ( int downstreamLevel ) {
            try {
                if ( !this.IsBaudRateChangingSupported() ) {
                    this.LogDebugInfo("Baudrate changing not supported at level " + this.m_currentLevel + " channel " + this.m_currentRoute[Convert.ToByte(this.m_currentLevel)] + ". Waiting " + this.m_baudrateChangeWaitTime + "ms.");
                    // With 2000 ms and a 100 ms step this sleeps 20 times and reports 100, 200 and
                    // so on up to 2000 out of 2000.
                    for ( uint waitloop = 0 ; waitloop < this.m_baudrateChangeWaitTime ; waitloop += this.m_progressBarStep ) {
                        this.UpdateFileLoadingStatus( true , "Baudrate changing not supported at level " + this.m_currentLevel + " channel " + this.m_currentRoute[Convert.ToByte( this.m_currentLevel )] + "." , this.m_baudrateChangeWaitTime , waitloop + this.m_progressBarStep );
                        Thread.Sleep( ( int )this.m_progressBarStep );
                    }
                    return;
                }


                if ( downstreamLevel == 0 ) {
                    string selectedBaudrate = this.TestAndChangeBaudRate(false);

                    // "0" is the sentinel from TestAndChangeBaudRate meaning that no candidate was
                    // accepted.
                    if ( selectedBaudrate == "0" ) {
                        this.LogDebugInfo( "Baudrate not changed at level " + this.m_currentLevel + " channel " + this.m_currentRoute[Convert.ToByte( this.m_currentLevel )] + ". Waiting " + this.m_baudrateChangeWaitTime + "ms." );
                        for ( uint waitloop = 0 ; waitloop < this.m_baudrateChangeWaitTime ; waitloop += this.m_progressBarStep ) {
                            this.UpdateFileLoadingStatus( true , "Baudrate not changed at level " + this.m_currentLevel + " channel " + this.m_currentRoute[Convert.ToByte( this.m_currentLevel )] + "." , this.m_baudrateChangeWaitTime , waitloop + this.m_progressBarStep );
                            Thread.Sleep( ( int )this.m_progressBarStep );
                        }
                    }
                    else {
                        this.LogDebugInfo( "Changin level " + this.m_currentLevel + " channel " + this.m_currentRoute[Convert.ToByte( this.m_currentLevel )] + " baudrate to " + selectedBaudrate + ". Waiting " + this.m_baudrateChangeWaitTime + "ms." );
                        for ( uint waitloop = 0 ; waitloop < this.m_baudrateChangeWaitTime ; waitloop += this.m_progressBarStep ) {
                            this.UpdateFileLoadingStatus( true , "Changin level " + this.m_currentLevel + " channel " + this.m_currentRoute[Convert.ToByte( this.m_currentLevel )] + " baudrate to " + selectedBaudrate + "." , this.m_baudrateChangeWaitTime , waitloop + this.m_progressBarStep );
                            Thread.Sleep( ( int )this.m_progressBarStep );
                        }
                        // The host follows only after the wait, matching the field comment for
                        // m_baudrateChangeWaitTime.
                        this.m_Mboot.ChangeHostBaudRate( selectedBaudrate );
                    }
                }
                else {
                    // At deeper levels both ends of the relay link are moved, so the host side
                    // keeps its rate.
                    string selectedBaudrate = this.TestAndChangeBaudRate(true);

                    if ( selectedBaudrate == "0" ) {
                        this.LogDebugInfo( "Baudrate not changed at level " + this.m_currentLevel + " channel " + this.m_currentRoute[Convert.ToByte( this.m_currentLevel )] + ". Waiting " + this.m_baudrateChangeWaitTime + "ms." );
                        for ( uint waitloop = 0 ; waitloop < this.m_baudrateChangeWaitTime ; waitloop += this.m_progressBarStep ) {
                            this.UpdateFileLoadingStatus( true , "Baudrate not changed at level " + this.m_currentLevel + " channel " + this.m_currentRoute[Convert.ToByte( this.m_currentLevel )] + "." , this.m_baudrateChangeWaitTime , waitloop + this.m_progressBarStep );
                            Thread.Sleep( ( int )this.m_progressBarStep );
                        }
                        return;
                    }
                    else {
                        this.LogDebugInfo( "Changin level " + this.m_currentLevel + " channel " + this.m_currentRoute[Convert.ToByte( this.m_currentLevel )] + " baudrate to " + selectedBaudrate + ". Waiting " + this.m_baudrateChangeWaitTime + "ms." );
                        for ( uint waitloop = 0 ; waitloop < this.m_baudrateChangeWaitTime ; waitloop += this.m_progressBarStep ) {
                            this.UpdateFileLoadingStatus( true , "Changin level " + this.m_currentLevel + " channel " + this.m_currentRoute[Convert.ToByte( this.m_currentLevel )] + " baudrate to " + selectedBaudrate + "." , this.m_baudrateChangeWaitTime , waitloop + this.m_progressBarStep );
                            Thread.Sleep( ( int )this.m_progressBarStep );
                        }
                    }
                }
            }
            catch (Exception ex) {
                throw new Exception("RaiseBaudRate failed. Reason: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the cached flag for the current level, or fetches boot info and caches it first;
        /// a timeout or any reply other than BOOT_INFO throws.
        /// </summary>
        private bool IsBaudRateChangingSupported () {
            if ( this.m_bootInfoTable[this.m_currentLevel] != null ) {
                return ( ( BootInfo )this.m_bootInfoTable[this.m_currentLevel] ).ChangeableBaudrate;
            }

            ScriptCommandFrame getBootInfoFrame = null;
            ScriptCommandFrame response = null;

            getBootInfoFrame = this.m_Mboot.GetSriptCommandFrame( "BL_COMMAND_GET_BOOT_INFO" );
            response = Send( getBootInfoFrame );
            if ( response == null ) {
                throw new Exception( "Timeout while getting bootinfo." );
            }
            else if ( response.Name.Equals( "BL_RESPONSE_BOOT_INFO" ) ) {
                // Hashtable.Add throws on an existing key, so any old entry is removed first.
                if ( this.m_bootInfoTable[this.m_currentLevel] != null ) {
                    this.m_bootInfoTable.Remove( this.m_currentLevel );
                }
                this.m_bootInfoTable.Add( this.m_currentLevel , new BootInfo( response ) );
                return ( ( BootInfo )this.m_bootInfoTable[this.m_currentLevel] ).ChangeableBaudrate;
            }
            throw new Exception( "Failed to get bootinfo." );
        }

        // True for both channels (254 and 255), False for channel 255 only
        private string TestAndChangeBaudRate ( bool bothChannels ) {
            // Candidates are tried from fastest to slowest, and the first one that passes the cap
            // and validation is applied. Because && short-circuits, MaxBaudrate 115200 skips the
            // first three without sending anything.
            List<string> possibleBaudRates = new List<string>();
            possibleBaudRates.Add( "921600" );
            possibleBaudRates.Add( "460800" );
            possibleBaudRates.Add( "230400" );
            possibleBaudRates.Add( "115200" );
            possibleBaudRates.Add( "57600" );
            possibleBaudRates.Add( "38400" );
            possibleBaudRates.Add( "19200" );

            string selectedBaudRate = "0";
            // A candidate must be valid on both channels before either one is changed; 255 is
            // changed first, then 254.
            if (bothChannels) {
                foreach ( string baud in possibleBaudRates ) {
                    if ( ( Convert.ToUInt32( baud ) <= this.m_maxBaudRate ) &&
                        ( TestBaudRate( "254" , baud ) ) &&
                        ( TestBaudRate( "255" , baud ) ) ) {
                        // test sucesseded for both channel
                        if ( ChangeBaudRate("255", baud) ) {
                            if ( ChangeBaudRate( "254" , baud ) ) {
                                selectedBaudRate = baud;
                                break;
                            }
                            else throw new Exception("Failed to change downstream channel baud rate.");
                        }
                        else throw new Exception("Failed to change upstream channel baud rate.");
                    }
                }
            }
            else {
                // If no candidate is accepted, the loop ends and "0" is returned, so the caller
                // only waits.
                foreach (string baud in possibleBaudRates) {
                    if ( ( Convert.ToUInt32( baud ) <= this.m_maxBaudRate ) &&
                        ( TestBaudRate( "255" , baud ) ) ) {
                        if ( ChangeBaudRate( "255" , baud ) ) {
                            selectedBaudRate = baud;
                            break;
                        }
                    }
                }
            }
            return selectedBaudRate;
        }

        /// <summary>
        /// Returns true on OK and false on an ERROR with the illegal-argument code; it throws on a
        /// timeout, any other error code or any other reply.
        /// </summary>
        private bool TestBaudRate ( string channel , string baudRate ) {
            ScriptCommandFrame testBaudRateFrame = null;
            ScriptCommandFrame response = null;
            bool updownstreamed = false;

            testBaudRateFrame = this.m_Mboot.GetSriptCommandFrame("BL_COMMAND_IS_VALID_BAUD_RATE");
            testBaudRateFrame.EditParameter("Channel number", channel);
            testBaudRateFrame.EditParameter("Baud rate", baudRate);

            // send to downstream node
            if ( ( channel == "254" ) && ( this.m_currentLevel > 0 ) ) {
                this.m_currentLevel--;
                updownstreamed = true;
            }

            response = Send(testBaudRateFrame);

            // send back to upstream node
            if ( updownstreamed ) {
                this.m_currentLevel++;
            }

            // A timeout throws, so a false result always means the node rejected that rate.
            if ( response == null ) {
                throw new Exception("Timeout while validating baudrate");
            }
            else if ( response.Name.Equals( "BL_RESPONSE_OK" ) ||
                        response.Name.Equals( "BL_RESPONSE_ERROR" ) ) {

                switch ( response.Name ) {
                    case "BL_RESPONSE_OK":
                        return true;
                    case "BL_RESPONSE_ERROR":
                        if ( response.GetParameterAsString( "Error code" ) != ( ( int )Responses.BL_EXCEPTION_ILLEGAL_ARGUMENT ).ToString() )
                            throw new Exception( "Unexpected argument in error-response frame." );
                        break;
                    default:
                        throw new Exception( "Unidentified RESPONSE detected in the TestBaudRate method." );
                }

                return false;
            }
            else {
                throw new Exception( "Failed to validate baudrate." );
            }
        }

        /// <summary>
        /// Same level redirection as TestBaudRate; it returns true or throws, so callers never see
        /// false.
        /// </summary>
        private bool ChangeBaudRate ( string channel , string baudRate ) {
            bool updownstreamed = false;
            ScriptCommandFrame setFrame = null;
            ScriptCommandFrame response = null;

            setFrame = this.m_Mboot.GetSriptCommandFrame( "BL_COMMAND_SET_BAUD_RATE" );
            setFrame.EditParameter( "Channel number" , channel );
            setFrame.EditParameter( "Baud rate" , baudRate );

            // change baudrate in downstream node
            if ( ( channel.Equals( "254" ) == true ) && ( this.m_currentLevel > 0 ) ) {
                this.m_currentLevel--;
                updownstreamed = true;
            }

            response = this.Send(setFrame);

            // send back to upstream node
            if ( updownstreamed ) {
                this.m_currentLevel++;
            }

            if ( response == null ) {
                throw new Exception( "Timeout while setting new baudrate." );
            }
            else if ( !response.Name.Equals( "BL_RESPONSE_OK" ) ) {
                throw new Exception( "Failed to set new baudrate." );
            }

            return true;
        }

        /// <summary>
        /// Sets the memory area, optional file name and key, resets the block counter, then sends
        /// the file line by line as hex-decoded frames (plain without a key, encrypted with one)
        /// and finishes with WRITE. Any failure updates the status and rethrows.
        /// </summary>
        protected void Send_File ( byte[] file , string path , string key ) {

            try {
                ScriptCommandFrame sFrame = null;
                ScriptCommandFrame response = null;
                TransportFrame tFrame = null;

                string memoryArea = string.Empty;
                string fileName = string.Empty;
                // "2" gives area "2" with no name; "2:app" gives area "2" and name "app"; "2:"
                // gives area "2" with no name. Without a colon the whole path must parse as a
                // byte.
                int index = path.IndexOf( ":" );

                if ( index == -1 ) {
                    byte b = 0;
                    if ( Byte.TryParse( path , out b ) ) {
                        memoryArea = path;
                    }
                    else {
                        throw new Exception( "Invalid path syntax. Failed to parse memory area." );
                    }
                }
                else {
                    memoryArea = path.Substring( 0 , index );
                }

                if ( path.Contains( ":" ) && !path.EndsWith( ":" ) ) {
                    fileName = path.Substring( index + 1 );
                }

                // Set memory area
                this.m_memoryArea = -1;
                sFrame = this.m_Mboot.GetSriptCommandFrame("BL_COMMAND_SET_MEMORY_AREA");
                sFrame.EditParameter("Memory area", memoryArea);
                response = this.Send(sFrame);
                if ( response == null ) {
                    throw new Exception( "Timeout while setting memory area." );
                }
                else if ( !response.Name.Equals( "BL_RESPONSE_OK" ) ) {
                    throw new Exception( "Failed to set memory area." );
                }

                // Set file name
                if ( !fileName.Equals( string.Empty ) ) {
                    sFrame = this.m_Mboot.GetSriptCommandFrame("BL_COMMAND_SET_FILENAME");
                    // The file name is sent NUL-terminated.
                    fileName = fileName + '\0';
                    sFrame.EditParameter("File name", fileName);
                    response = this.Send(sFrame);
                    if ( response == null ) {
                        throw new Exception( "Timeout while setting filename." );
                    }
                    else if ( !response.Name.Equals( "BL_RESPONSE_OK" ) ) {
                        throw new Exception( "Failed to set filename." );
                    }
                }

                // Set key
                if ( !key.Equals( string.Empty ) ) {
                    sFrame = this.m_Mboot.GetSriptCommandFrame("BL_COMMAND_SET_KEY");
                    sFrame.EditParameter("Key selector", key);
                    response = this.Send(sFrame);
                    if ( response == null ) {
                        throw new Exception( "Timeout while setting key." );
                    }
                    else if ( !response.Name.Equals( "BL_RESPONSE_OK" ) ) {
                        throw new Exception( "Failed to set key." );
                    }
                }

                // Reset block number
                sFrame = this.m_Mboot.GetSriptCommandFrame("BL_COMMAND_RESET_BLOCK_NUMBER");
                response = this.Send(sFrame);
                if ( response == null ) {
                    throw new Exception( "Timeout while resetting block number." );
                }
                else if ( !response.Name.Equals( "BL_RESPONSE_OK" ) ) {
                    throw new Exception( "Failed to reset block number." );
                }

                // Get send-command id

                byte tFrameCommand = 0;
                if ( key.Equals( string.Empty ) ) {
                    tFrameCommand = ( byte )TransportFrameDefinitions.PLAIN;
                }
                else {
                    tFrameCommand = ( byte )TransportFrameDefinitions.ENCRYPTED;
                }

                int loopCount = 0;
                string data = string.Empty;
                this.LogDebugInfo( "Starting to load file. Path " + path );
                // Each pass collects characters up to CR or LF, skips any run of line breaks, and
                // sends the hex pairs as one frame. An empty array makes file[0] throw, which
                // surfaces as a SendFile failure.
                do 
                {
                    this.UpdateFileLoadingStatus( true , "Loading file. Path " + path , ( uint )file.Length , ( uint )loopCount );

                    // The inner break handles a last line without a trailing line break.
                    while( file[loopCount] != '\n' && file[loopCount] != '\r' ) {
                        data += ( char )file[loopCount++];

                        // Stop at the end of the file
                        if (file.Length <= loopCount ) {
                            break;
                        }
                        
                    }

                    // Jump EOLs
                    while ( loopCount < file.Length && ( file[loopCount] == '\n' || file[loopCount] == '\r' ) ) {
                        loopCount++;

                        // Stop at the end of the file
                        if (file.Length <= loopCount ) {
                            break;
                        }

                    }

                    // "0A1B2C" decodes to 0x0A, 0x1B, 0x2C; an odd trailing digit is dropped
                    // because Length / 2 truncates.
                    byte[] frame = new byte[data.Length / 2 ];
                    for ( int i = 0 ; i < frame.Length ; ++i ) {
                        frame[i] = Byte.Parse( data.Substring( i * 2 , 2 ) , NumberStyles.HexNumber );
                    }

                    // The decoded line becomes the whole payload, addressed to the current level;
                    // both BLOCK_OK and OK count as success.
                    tFrame = new TransportFrame( tFrameCommand , this.m_currentLevel , frame );

                    response = this.Send(tFrame);
                    if ( response == null ) {
                        throw new Exception( "Timeout while sending TransportFrame." );
                    }
                    else if ( !response.Name.Equals( "BL_RESPONSE_BLOCK_OK" ) && !response.Name.Equals( "BL_RESPONSE_OK" ) ) {
                        throw new Exception( "Failed to send data frame." );
                    }

                    data = string.Empty;
                } while ( loopCount < file.Length );
                // The final report shows loopCount equal to file.Length, that is, 100 percent.
                this.UpdateFileLoadingStatus( true , "Loading file. Path " + path , ( uint )file.Length , ( uint )loopCount );

                // Finish send with latch-command
                sFrame = this.m_Mboot.GetSriptCommandFrame("BL_COMMAND_WRITE");
                response = this.Send(sFrame);
                if ( response == null ) {
                    throw new Exception( "Timeout while waiting response to write command." );
                }
                else if ( !response.Name.Equals( "BL_RESPONSE_OK" ) ) {
                    throw new Exception( "Invalid response to write command." );
                }
            }
            catch ( Exception ex ) {
                // Keeps the last max and now so the failed position stays visible, and clears the
                // loading flag.
                this.UpdateFileLoadingStatus( false , "Failed to load file. Path " + path + ". Message: " + ex.Message , this.m_file_statusMax , this.m_file_statusNow );
                throw new Exception( "SendFile method failed. Reason: " + ex.Message );
            }
            this.UpdateFileLoadingStatus( false , "Loading file. Path " + path , this.m_file_statusMax , this.m_file_statusNow );
        }

        /// <summary>
        /// Runs on the timer thread and queues on the Send lock behind any command in flight; Timer
        /// keeps firing meanwhile, so the counters Send polls still advance. A timeout marks the
        /// session offline.
        /// </summary>
        private void SendKeepAlive () {
            if ( !this.m_MbootIsConnecting ) {
                this.LogDebugInfo( "Sending KeepAlive." );
                ScriptCommandFrame getBootInfoFrame = this.m_Mboot.GetSriptCommandFrame( "BL_COMMAND_GET_BOOT_INFO" );
                ScriptCommandFrame response = this.Send(getBootInfoFrame);
                if ( response == null ) {
                    this.m_MbootIsOnline = false;
                }
            }
        }

        /// <summary>
        /// Sends OPEN_RELAY at the current level. On OK it moves one level down and asks for boot
        /// info up to m_relayOpenAttemps times, waiting m_relayWaitTime before each try. With the
        /// defaults, each try can take 1 s plus up to 5 × 8000 ms of Send timeouts.
        /// </summary>
        private bool OpenRelay ( byte channel ) {
            ScriptCommandFrame openRelayFrame = this.m_Mboot.GetSriptCommandFrame( "BL_COMMAND_OPEN_RELAY" );
            openRelayFrame.EditParameter( "Channel number" , Convert.ToString( channel ) );
            ScriptCommandFrame response = this.Send(openRelayFrame);

            if ( response != null ) {
                if ( response.Name == "BL_RESPONSE_OK" ) {
                    this.m_currentLevel++;
                    this.LogDebugInfo("Opening relay, level " + this.m_currentLevel + ", channel " + channel + ".");
                    for ( int i = 0 ; i < this.m_relayOpenAttemps ; i++ ) {
                        this.LogDebugInfo( "Waiting " + this.m_relayWaitTime + "ms, " + ( i + 1 ) + "/" + this.m_relayOpenAttemps + " attempt." );
                        for ( uint waitloop = 0 ; waitloop < this.m_relayWaitTime ; waitloop += this.m_progressBarStep ) {
                            this.UpdateFileLoadingStatus( true , "Opening relay level " + this.m_currentLevel + " channel " + this.m_currentRoute[Convert.ToByte( this.m_currentLevel )] + ", " + ( i + 1 ) + "/" + this.m_relayOpenAttemps + " attempt." , this.m_relayWaitTime , waitloop + this.m_progressBarStep );
                            Thread.Sleep( ( int )this.m_progressBarStep );
                        }
                        ScriptCommandFrame getBootInfoFrame = this.m_Mboot.GetSriptCommandFrame( "BL_COMMAND_GET_BOOT_INFO" );
                        response = this.Send(getBootInfoFrame);

                        // A reply caches the new level's boot info, which later decides CRC use
                        // and chunk sizes there.
                        if ( ( response != null ) && ( response.Name.Equals( "BL_RESPONSE_BOOT_INFO" ) ) ) {
                            if ( this.m_bootInfoTable[this.m_currentLevel] != null ) {
                                this.m_bootInfoTable.Remove( this.m_currentLevel );
                            }
                            this.m_bootInfoTable.Add( this.m_currentLevel , new BootInfo( response ) );
                            this.LogDebugInfo( "Relay opened." );
                            return ( true );
                        }
                        this.LogDebugInfo( "Relay did not open." );
                    }
                    // All tries failed, so the level goes back to the node that was asked to open
                    // the relay.
                    this.m_currentLevel--;
                }
            }
            return ( false );
        }

        /// <summary>
        /// Lowers the level before sending, so CLOSE_RELAY goes to the node that opened the relay.
        /// The level stays lowered even when the reply is missing or wrong.
        /// </summary>
        private bool CloseRelay () {
            ScriptCommandFrame closeRelayFrame = this.m_Mboot.GetSriptCommandFrame( "BL_COMMAND_CLOSE_RELAY" );
            if ( this.m_currentLevel != 0 ) this.m_currentLevel--;
            ScriptCommandFrame response = this.Send(closeRelayFrame);

            if ( response != null ) {
                if ( response.Name == "BL_RESPONSE_OK" ) {
                    this.LogDebugInfo( "Closed relay, level " + ( this.m_currentLevel + 1 ) + ", channel " + this.m_currentRoute[Convert.ToByte( this.m_currentLevel + 1 )] );
                    return ( true );
                }
            }
            return ( false );
        }

        protected ScriptCommandFrame Send ( ScriptCommandFrame scFrame ) {
            return ( Send( scFrame , this.m_sendTimeout , "" ) );
        }

        /// <summary>
        /// Addresses the frame to the given level without changing m_currentLevel; CRC selection in
        /// the core overload still follows m_currentLevel.
        /// </summary>
        protected ScriptCommandFrame Send (ScriptCommandFrame scFrame , byte level) {
            return ( Send( scFrame , this.m_sendTimeout , "", level ) );
        }

        protected ScriptCommandFrame Send ( DataFrame dFrame ) {
            return ( Send( dFrame , this.m_sendTimeout , "" ) );
        }

        /// <summary>
        /// Wraps the data frame as a SCRIPT_COMMAND transport frame for the current level.
        /// </summary>
        protected ScriptCommandFrame Send ( DataFrame dFrame , uint timeoutInMs , string waitingText ) {
            this.LogDebugInfo( "Sending dataframe." );
            TransportFrame tFrame = new TransportFrame( Convert.ToByte( TransportFrameDefinitions.SCRIPT_COMMAND ) , Convert.ToByte( this.m_currentLevel ) , dFrame.GetFrameAsByteArray() );
            return ( this.Send( tFrame , timeoutInMs , waitingText ) );
        }

        protected ScriptCommandFrame Send (ScriptCommandFrame scFrame , uint timeoutInMs , string waitingText ) {
            return (this.Send(scFrame, timeoutInMs, waitingText, this.m_currentLevel));
        }

        /// <summary>
        /// Logs every parameter before wrapping the frame for the given level.
        /// </summary>
        protected ScriptCommandFrame Send ( ScriptCommandFrame scFrame , uint timeoutInMs , string waitingText, byte level ) {
            this.LogDebugInfo( "Sending " + scFrame.Name + " to level " + level + "." );
            foreach (CommandParameter param in scFrame.Parameters) {
                this.LogDebugInfo(scFrame.Name + ", parameter '" + param.Name + "', value '" + param.Value + "'");
            }
            TransportFrame tFrame = new TransportFrame(Convert.ToByte(TransportFrameDefinitions.SCRIPT_COMMAND), Convert.ToByte(level), scFrame.GetFrameAsByteArray());
            return this.Send(tFrame, timeoutInMs, waitingText);
        }

        protected ScriptCommandFrame Send ( TransportFrame tFrame ) {
            return ( Send( tFrame , this.m_sendTimeout , "" ) );
        }

        /// <summary>
        /// Returns null when offline or after m_resendCount timeouts. Timeouts and error 53 count
        /// as attempts. Error 55 after a resend becomes a BLOCK_OK, and any other reply is returned
        /// as is. The receive handlers take no lock, so they can still store replies while this
        /// method holds it.
        /// </summary>
        [ MethodImpl( MethodImplOptions.Synchronized ) ] // One command at a time: the keep-alive timer sends too.
        protected ScriptCommandFrame Send ( TransportFrame tFrame , uint timeoutInMs , string waitingText ) {
            if ( this.m_MbootIsOnline ) {
                uint mbootTmpTimeout = this.m_MbootTimeout;
                // A 15000 ms wait raises the watchdog limit to 16000 so the link is not marked
                // offline mid-wait; the saved value is restored before returning.
                if ( timeoutInMs > mbootTmpTimeout ) this.m_MbootTimeout = timeoutInMs + 1000;

                // Check downstream CRC-16
                if ( this.m_bootInfoTable[this.m_currentLevel] != null ) {
                    this.m_Mboot.CRCUsed = ( ( BootInfo )this.m_bootInfoTable[this.m_currentLevel] ).CRC16;
                }
                else this.m_Mboot.CRCUsed = false;

                // Make a few attempts to send a command.
                int retryCount = 0;
                while ( retryCount < this.m_resendCount ) {
                    // Each attempt restarts the tick-based clock and clears the slot, so only a
                    // reply arriving after this point ends the wait.
                    this.m_sendTimer = 0;
                    this.m_receivedScFrame = null;

                    this.m_Mboot.SendMessage( tFrame );
                    byte[] frameBytes = tFrame.GetFrameAsByteArray();
                    this.m_debugStr = "Sent frame [" + frameBytes.Length + "]: ";
                    for (int i = 0; i < frameBytes.Length; i++)
                    {
                        this.m_debugStr = this.m_debugStr + frameBytes[i].ToString("X2") + " ";
                    }
                    this.LogDebugInfo(this.m_debugStr);

                    // Polls every 10 ms; the timeout is counted in m_timerTick steps added by the
                    // timer.
                    while (this.m_sendTimer < timeoutInMs) {
                        if ( this.m_receivedScFrame != null ) break;
                        if ( waitingText != "" ) this.UpdateFileLoadingStatus( true , waitingText , timeoutInMs / 1000 , this.m_sendTimer / 1000 );
                        Thread.Sleep( 10 );
                    }

                    // After m_resendCount timeouts the loop ends with the slot still null, and
                    // null is returned.
                    if ( this.m_receivedScFrame == null ) {
                        this.LogDebugInfo( ++retryCount + ". send timeout." );
                        continue;
                    }
                    this.LogDebugInfo( "Received " + this.m_receivedScFrame.Name );
                    foreach ( CommandParameter param in this.m_receivedScFrame.Parameters ) {
                        if ( param.Value is byte[] ) {
                            this.LogDebugInfo( this.m_receivedScFrame.Name + ", parameter '" + param.Name + "',  value ' byte[] '" );
                        }
                        else {
                            this.LogDebugInfo( this.m_receivedScFrame.Name + ", parameter '" + param.Name + "',  value '" + param.Value + "'" );

                            int error = 0;
                            if ( ( param.Name.Equals( "Error code" ) ) && int.TryParse( param.Value.ToString() , out error ) ) {
                                this.LogDebugInfo( MbootErrors.GetErrorText( error ) );
                            }
                        }
                    }
                    // The dump is rebuilt from the parsed frame and the stored type and level, not
                    // from the raw received bytes.
                    frameBytes = new TransportFrame(this.m_receivedScFrameType, this.m_receivedScFrameLevel, this.m_receivedScFrame.GetFrameAsByteArray()).GetFrameAsByteArray();
                    this.m_debugStr = "Received frame [" + frameBytes.Length + "]: ";
                    for (int i = 0; i < frameBytes.Length; i++) this.m_debugStr = this.m_debugStr + frameBytes[i].ToString("X2") + " ";
                    this.LogDebugInfo( this.m_debugStr );

                    // Check for error responses.
                    if ( this.m_receivedScFrame.Name.Equals( "BL_RESPONSE_ERROR" ) ) {
                        // Check if "Time out" error.
                        if ( this.m_receivedScFrame.GetParameterAsString( "Error code" ).Equals( "53" ) ) {
                            // When this happens on the last attempt, the loop ends with the error
                            // frame still stored, so the caller gets that frame instead of null.
                            this.LogDebugInfo( ++retryCount + ". send timeout." );
                            continue; // Resend command
                        }
                        else if ( this.m_receivedScFrame.GetParameterAsString( "Error code" ).Equals( "55" ) && retryCount != 0 ) {
                            // Block number error occured. This case can occur when response to a previously sent
                            // command is received after it has been resent. The block is treated as accepted.
                            this.LogDebugInfo( "Block number error occured after resend. Moving to next frame." );
                            this.m_receivedScFrame = new ScriptCommandFrame( "BL_RESPONSE_BLOCK_OK" , ( ushort )Responses.BL_RESPONSE_BLOCK_OK );
                            break; // Moving on to the next frame
                        }
                        else {
                            // Other errors go back to the caller, which checks the frame name.
                            break;
                        }
                    }
                    else {
                        break;
                    }
                }

                this.m_MbootTimeout = mbootTmpTimeout;
                return ( this.m_receivedScFrame );
            }
            else this.LogDebugInfo( "Could not send frame because Mboot was in offline-mode." );
            return ( null );
        }

        /// <summary>
        /// Splits on '.' and requires every segment after the first to parse as a byte. "0.3.7"
        /// gives ["0","3","7"], "0.300" throws, and an empty route throws. The first segment is
        /// only compared and logged.
        /// </summary>
        private List<string> ParseRoute ( string route ) {
            List<string> parsedRoute = new List<string>();
            string tmpString = string.Empty;
            byte checkTmp = 0;

            if ( route == string.Empty ) throw new Exception( "No route specified." );

            foreach ( string s in route.Split( '.' ) ) {
                parsedRoute.Add( s );
            }

            for ( int i = 1 ; i < parsedRoute.Count ; ++i ) {
                if ( !byte.TryParse( parsedRoute[i] , out checkTmp ) ) throw new Exception( "Invalid route." );
            }
            return parsedRoute;
        }

        /// <summary>
        /// Emits only when Debug is on and a handler is attached; it runs on whichever thread calls
        /// it, including the timer thread.
        /// </summary>
        protected void LogDebugInfo ( string info ) {
            if ( this.m_debug ) {
                if ( this.DebugInfoEvent != null ) {
                    this.DebugInfoEvent( this , "MbootLogic info: " + ( info ) );
                }
            }
        }

        /// <summary>
        /// Each tick adds m_timerTick to both counters. Silence reaching m_MbootTimeout marks the
        /// link offline. Keep-alive fires once no send has happened for m_MbootTimeout - 500 ms,
        /// which is 8500 ms by default.
        /// </summary>
        private void MbootLogicTimerEvent ( object obj ) {
            this.m_sendTimer += this.m_timerTick;
            this.m_onlineTimeoutCounter += this.m_timerTick;

            if ( this.m_onlineTimeoutCounter >= this.m_MbootTimeout ) {
                this.m_MbootIsOnline = false;
            }

            // The offline check runs first, so a link that has just timed out gets no keep-alive;
            // a keep-alive's own Send resets m_sendTimer, so one goes out about every 8.5 s.
            if ( KeepAlive && this.m_MbootIsOnline && this.m_sendTimer >= ( this.m_MbootTimeout - 500 ) ) {
                this.SendKeepAlive();
            }
        }

        /// <summary>
        /// Storing the frame is what ends the wait in Send. Level and type are kept only for the
        /// hex dump, and every arrival keeps the link online.
        /// </summary>
        private void MbootScriptCommandReceived ( object sender , byte level , byte type , ScriptCommandFrame scFrame ) {
            this.m_receivedScFrame = scFrame;
            this.m_receivedScFrameLevel = level;
            this.m_receivedScFrameType = type;
            this.m_onlineTimeoutCounter = 0;
        }

        /// <summary>
        /// Data frames only keep the link online; Send never sees them.
        /// </summary>
        private void MbootDataReceived ( object sender , byte level , byte type , DataFrame dFrame ) {
            this.m_onlineTimeoutCounter = 0;
        }

        /// <summary>
        /// Link errors are logged and also count as activity for the online watchdog.
        /// </summary>
        private void MbootErrorReceived ( object sender , int errorcode ) {
            this.LogDebugInfo( "Mboot Error: " + ( ( ParserCodes )errorcode ).ToString() );
            this.m_onlineTimeoutCounter = 0;
        }

        /// <summary>
        /// Passes MbootMain text on only while online or connecting; LogDebugInfo checks m_debug
        /// again.
        /// </summary>
        private void m_Mboot_MbootDebugInfoEvent ( object sender, string info ) {
            if ( this.m_MbootIsOnline || this.m_MbootIsConnecting ) {
                if ( this.m_debug ) {
                    this.LogDebugInfo( info );
                }
            }
        }

        /// <summary>
        /// The timeout applies per attempt, so one Send can wait up to m_resendCount times this
        /// value.
        /// </summary>
        public uint TimeoutInMs {
            get {
                return this.m_sendTimeout;
            }
            set {
                this.m_sendTimeout = value;
            }
        }

        /// <summary>
        /// Read and Write use this level to pick which BootInfo entries bound the chunk size.
        /// </summary>
        public byte CurrentLevel {
            get {
                return this.m_currentLevel;
            }
        }

        /// <summary>
        /// Rejoins the stored segments with '.', so ["0","3","7"] gives "0.3.7"; it is empty before
        /// the first Connect.
        /// </summary>
        public string CurrentRoute {
            get {
                string returnString = string.Empty;
                for (int i = 0; i < this.m_currentRoute.Count; i++) {
                    returnString = returnString + this.m_currentRoute[i];
                    if ( i != this.m_currentRoute.Count - 1 ) returnString += '.';
                }
                return returnString;
            }
        }

        /// <summary>
        /// Read by the timer on every tick, so a change takes effect within one tick.
        /// </summary>
        public bool KeepAlive {
            get {
                return this.m_keepAlive;
            }
            set {
                this.m_keepAlive = value;
            }
        }

        /// <summary>
        /// Write-only; it gates both local messages and those forwarded from MbootMain.
        /// </summary>
        public bool Debug {
            set {
                this.m_debug = value;
            }
        }

        /// <summary>
        /// Used only during baud negotiation; a cap of 100000 makes 57600 the first candidate
        /// tested.
        /// </summary>
        public uint MaxBaudrate {
            get {
                return m_maxBaudRate;
            }
            set {
                m_maxBaudRate = value;
            }
        }
    }
}
