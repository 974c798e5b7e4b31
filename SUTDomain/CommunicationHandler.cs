/*
 * Manages one data link that runs in one of two modes: the HMI protocol, or Mboot through a logic
 * object from one of two MbootLogic assemblies. InitMbootLogic must succeed before
 * GetMbootLogicCommunication can be used; it compares the version of a package assembly given as
 * bytes with the MbootLogic.dll in the application folder and records which one to use. Each Get
 * call switches modes by closing whatever is active and building fresh protocol objects on the
 * same link, and m_usedComm tracks the active mode. Debug output, link errors and protocol traffic
 * go to EventStorage as DCTEvent entries.
 */
using System;
using CommInterfaces;
using HMI;
using System.Diagnostics;
using Serial;
using TcpIp;
using Mboot;
using DCTUtils.EventReporting;
using DCTUtils;
using System.Reflection;
using System.Windows;

namespace SUTDomain
{
    public class CommunicationHandler
    {
        /// <summary>
        /// Mode reported by UsedCommunication; NoCommunication is the state before any Get call and
        /// after a close.
        /// </summary>
        public enum Communication
        {
            HMI = 0,
            Mboot = 1,
            NoCommunication = 2
        }
        /// <summary>
        /// Undefined stays in place until InitMbootLogic sets a value, so GetScriptCommandXMLPath
        /// and GetMbootLogicCommunication reject it.
        /// </summary>
        enum MbootLogicDLLSource
        {
            Undefined,
            Project,
            Package
        }
        enum HMIMessageDirection
        {
            Sent,
            Received
        }

        private IDataLinkLayer m_datalink;
        /// <summary>
        /// Baud rate read from the serial settings at construction. It stays 0 for non-serial
        /// links, so the Mboot MaxBaudrate is then 0 too.
        /// </summary>
        private int m_userBaudrate;
        private MbootMain m_Mboot;
        private Assembly m_MbootLogicAssembly;
        private ISUTMbootLogic m_MbootLogic;
        private MbootLogicDLLSource m_MbootLogicDLLSource;
        /// <summary>
        /// Set only when InitMbootLogic completes without an exception; GetMbootLogicCommunication
        /// refuses to run until then.
        /// </summary>
        private bool m_MbootLogicInitialized;
        private string m_PackageScriptCommandXMLPath = String.Empty;
        private string m_ProjectScriptCommandXMLPath = String.Empty;
        private HMIMain m_HMI;
        private Communication m_usedComm = Communication.NoCommunication;
        private bool m_debug;
        private CommunicationSettings m_commSettings;

        public CommunicationHandler(IDataLinkLayer datalink, CommunicationSettings commSettings)
        {
            // This path is set before the null check, so it is the same whichever assembly is
            // later chosen.
            m_ProjectScriptCommandXMLPath = System.AppDomain.CurrentDomain.BaseDirectory + "ScriptCommandDefinitions.xml";

            if (datalink == null)
            {
                throw new Exception("DataLink not initialized.");
            }
            m_commSettings = commSettings;
            m_datalink = datalink;
            // The handler stays subscribed for the life of the link, but it only logs while a mode
            // is active.
            m_datalink.ErrorInfoEvent += new ErrorEventDelegate(m_datalink_ErrorInfoEvent);
            if (m_datalink is SerialComm)
            {
                m_userBaudrate = ((SerialPortSettings)datalink.GetSettings()).BaudRate;
            }
        }

        /// <summary>
        /// The assembly and XML path are stored before any check, so they keep their new values
        /// even when this method throws. Every failure, including nested ones from
        /// SelectMbootLogicDLLSource, is rethrown with the original message appended to a prefix.
        /// Debug lines from the version check appear only if Debug was set before this call.
        /// </summary>
        public void InitMbootLogic(byte[] MbootLogicDLL, string ScriptCommandXMLpath)
        {
            try
            {
                m_PackageScriptCommandXMLPath = ScriptCommandXMLpath;
                m_MbootLogicAssembly = System.Reflection.Assembly.Load(MbootLogicDLL);
                m_MbootLogicDLLSource = SelectMbootLogicDLLSource();
                // SelectMbootLogicDLLSource returns only Project or Package, so this check runs
                // only for Package. It makes sure a type named SUTMbootLogic exists before
                // anything tries to instantiate it.
                if (m_MbootLogicDLLSource != MbootLogicDLLSource.Project)
                {
                    Type[] tList = m_MbootLogicAssembly.GetTypes();
                    bool foundSUTMbootLogic = false;
                    foreach (Type t in tList)
                    {
                        if (t.Name.Equals("SUTMbootLogic"))
                        {
                            foundSUTMbootLogic = true;
                        }
                    }
                    if (!foundSUTMbootLogic)
                    {
                        throw new Exception("SUTMbootLogic not found from dll.");
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Mboot logic initialization failed. Message: " + ex.Message);
            }
            m_MbootLogicInitialized = true;
        }

        /// <summary>
        /// Repeated calls in Mboot mode return the same logic object. Switching from another mode
        /// closes it, then builds a new MbootMain and logic object and subscribes the debug handler
        /// on the new instance.
        /// </summary>
        public ISUTMbootLogic GetMbootLogicCommunication()
        {
            if (m_MbootLogicInitialized)
            {
                if (m_usedComm != Communication.Mboot)
                {
                    CloseAndStopCommunication();
                    m_Mboot = new MbootMain(m_datalink, GetScriptCommandXMLPath());
                    switch (m_MbootLogicDLLSource)
                    {
                        case MbootLogicDLLSource.Project:
                            // For Project, the type compiled into this program is used, and the
                            // loaded package assembly is ignored.
                            m_MbootLogic = new MbootLogic.SUTMbootLogic(m_Mboot);
                            break;
                        case MbootLogicDLLSource.Package:
                            Type[] tList = m_MbootLogicAssembly.GetTypes();
                            foreach (Type t in tList)
                            {
                                if (t.Name.Equals("SUTMbootLogic"))
                                {
                                    // The constructor taking the MbootMain is invoked. If several
                                    // types share the name, the last one found wins.
                                    m_MbootLogic = (ISUTMbootLogic)Activator.CreateInstance(t, m_Mboot);
                                }
                            }
                            break;
                        case MbootLogicDLLSource.Undefined:
                            throw new Exception("MbootLogic.dll source not defined.");
                    }

                    m_MbootLogic.Debug = m_debug;
                    // MaxBaudrate is set from the rate captured at construction, not from the
                    // link's current settings.
                    m_MbootLogic.MaxBaudrate = (uint)m_userBaudrate;
                    m_MbootLogic.KeepAlive = true;
                    m_MbootLogic.MbootDebugInfoEvent += new MbootLogicDebugInfoEventDelegate(m_MbootLogic_MbootDebugInfoEvent);
                }
                m_usedComm = Communication.Mboot;
            }
            else
            {
                throw new Exception("MbootLogic not initialized.");
            }
            return m_MbootLogic;
        }

        private MbootLogicDLLSource SelectMbootLogicDLLSource()
        {
            try
            {
                if (m_MbootLogicAssembly != null)
                {
                    System.Version packageMbootLogicVersion = null;
                    System.Version projectMbootLogicVersion = null;
                    packageMbootLogicVersion = m_MbootLogicAssembly.GetName().Version;

                    string projectMbootLogicPath = System.AppDomain.CurrentDomain.BaseDirectory + "MbootLogic.dll";
                    // The project copy is loaded from the application folder with LoadFile. A
                    // missing file lands in the catch and fails the whole selection.
                    System.Reflection.Assembly projectMbootLogicAssembly = System.Reflection.Assembly.LoadFile(projectMbootLogicPath);
                    projectMbootLogicVersion = projectMbootLogicAssembly.GetName().Version;

                    if (packageMbootLogicVersion == null)
                    {
                        throw new Exception("MbootLogic package DLL version not found.");
                    }
                    if (projectMbootLogicVersion == null)
                    {
                        throw new Exception("MbootLogic project DLL version not found.");
                    }

                    LogDebugInfo("Project MbootLogic.dll version: " + projectMbootLogicVersion.ToString());
                    LogDebugInfo("Package MbootLogic.dll version: " + packageMbootLogicVersion.ToString());

                    int compareVer = packageMbootLogicVersion.CompareTo(projectMbootLogicVersion);

                    switch (compareVer)
                    {
                        case -1:
                            LogDebugInfo("Project dll is newer than package dll. Using project dll.");
                            return MbootLogicDLLSource.Project;
                        case 0:
                            LogDebugInfo("Project dll is equal with package dll. Using project dll.");
                            return MbootLogicDLLSource.Project;
                        case 1:
                            LogDebugInfo("Package dll is later than project dll. Using package dll.");
                            return MbootLogicDLLSource.Package;
                        // Any comparison result other than -1, 0 or 1 is treated as an error
                        // rather than mapped to a source.
                        default:
                            throw new Exception("Version compare method returned unexpected value " + compareVer);
                    }
                }
                throw new Exception("MbootLogic package DLL assembly cannot be null.");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to get MbootLogic source. " + ex.Message);
            }
        }

        private string GetScriptCommandXMLPath()
        {
            try
            {
                switch (m_MbootLogicDLLSource)
                {
                    case MbootLogicDLLSource.Project:
                        LogDebugInfo("Using project ScriptCommandDefinitions from the location: " + m_ProjectScriptCommandXMLPath);
                        return m_ProjectScriptCommandXMLPath;
                    case MbootLogicDLLSource.Package:
                        LogDebugInfo("Using package ScriptCommandDefinitions from the location: " + m_PackageScriptCommandXMLPath);
                        return m_PackageScriptCommandXMLPath;
                    case MbootLogicDLLSource.Undefined:
                        throw new Exception("MbootLogic.dll source not defined.");
                    default:
                        throw new Exception("Unexpected value found from the MbootLogic source.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to get script command XML path. " + ex.Message);
            }
        }

        /// <summary>
        /// Closes the logic object only while Mboot is the recorded mode, so it has to run before
        /// CloseCommunication resets m_usedComm.
        /// </summary>
        private void StopCommunication()
        {
            if (m_usedComm == Communication.Mboot)
            {
                m_MbootLogic.Close();
            }
        }

        /// <summary>
        /// Repeated calls in HMI mode return the same HMIMain. A switch closes the active mode and
        /// builds a new HMIMain, with frame sizes from the settings and logging handlers attached.
        /// </summary>
        public HMIMain GetHMICommunication()
        {
            if (m_usedComm != Communication.HMI)
            {
                CloseAndStopCommunication();
                // Serial links are put back to the baud rate captured at construction, whatever
                // rate the link settings hold at this point.
                if (m_datalink is SerialComm)
                {
                    SerialPortSettings serialPortSettings = (SerialPortSettings)m_datalink.GetSettings();
                    serialPortSettings.BaudRate = m_userBaudrate;
                    m_datalink.EditSettings(serialPortSettings);
                }

                m_HMI = new HMIMain(m_datalink);
                m_HMI.MaxMessageDataSize = m_commSettings.HMIMaxMessage;
                m_HMI.MaxBlockDataSize = m_commSettings.HMIMaxBlock;
                m_HMI.FrameReceivedEvent += new HMI.HMIMain.HMIFrameEventHandler(m_HMI_FrameReceivedEvent);
                m_HMI.FrameSentEvent += new HMI.HMIMain.HMIFrameEventHandler(m_HMI_FrameSentEvent);
                m_HMI.MessageReceivedEvent += new HMI.HMIMain.HMIMessageEventHandler(m_HMI_MessageReceivedEvent);
                m_HMI.MessageSentEvent += new HMI.HMIMain.HMIMessageEventHandler(m_HMI_MessageSentEvent);
                m_HMI.DebugInfoEvent += new HMI.HMIMain.HMIDebugInfoEventHandler(m_HMI_DebugInfoEvent);

            }
            m_usedComm = Communication.HMI;
            return m_HMI;
        }
        
        /// <summary>
        /// Wraps any EventStorage failure in a new exception, so logging problems reach the caller
        /// of the method that was logging.
        /// </summary>
        private void LogDebugInfo(string message)
        {
            try
            {
                if (m_debug)
                {
                    EventStorage.AddEvent(new DCTEvent(message, DCTEvent.EventType.Debug));
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to log debug info. " + ex.Message);
            }
        }

        /// <summary>
        /// Closes every protocol object that has ever been created, not only the active one. If a
        /// Close throws, m_usedComm keeps its old value.
        /// </summary>
        private void CloseCommunication()
        {
            try
            {
                if (m_Mboot != null)
                {
                    m_Mboot.Close();
                }
                if (m_HMI != null)
                {
                    m_HMI.Close();
                }
                m_usedComm = Communication.NoCommunication;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to close communication. Message: " + ex.Message);
            }
        }

        /// <summary>
        /// Unlike CloseAndStopCommunication, this does not close the Mboot logic object.
        /// </summary>
        public void Close()
        {
            CloseCommunication();
        }

        /// <summary>
        /// Order matters: StopCommunication checks m_usedComm, and CloseCommunication resets it to
        /// NoCommunication. Reversing the two calls would skip closing the logic object.
        /// </summary>
        public void CloseAndStopCommunication()
        {
            try
            {
                StopCommunication();
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to stop communication. Message: " + ex.Message);
            }
            CloseCommunication();
        }

        public Communication UsedCommunication
        {
            get
            {
                return this.m_usedComm;
            }
        }

        /// <summary>
        /// Read when a logic object is created, so changing it later does not change an existing
        /// logic object's Debug setting; the HMI handlers check it on every event.
        /// </summary>
        public bool Debug
        {
            get
            {
                return this.m_debug;
            }
            set
            {
                this.m_debug = value;
            }
        }

        private void m_HMI_DebugInfoEvent(object sender, string debugInfo)
        {
            if (m_debug)
            {
                EventStorage.AddEvent(new DCTEvent("HMI debug info: " + debugInfo, DCTEvent.EventType.Debug));
            }
        }

        private void m_HMI_MessageSentEvent(object sender, HMI.HMIMessage e)
        {
            
            if (m_debug)
            {
                LogHMIMessageEvent(e, HMIMessageDirection.Sent);
            }  
        }

        private void m_HMI_MessageReceivedEvent(object sender, HMI.HMIMessage e)
        {
            if (m_debug)
            {
                LogHMIMessageEvent(e, HMIMessageDirection.Received);
            }
        }

        private void m_HMI_FrameSentEvent(object sender, HMIEventArgs e)
        {
            if (m_debug)
            {
                LogHMIFrameEvent(e);
            }
        }

        private void m_HMI_FrameReceivedEvent(object sender, HMIEventArgs e)
        {
            if (m_debug)
            {
                LogHMIFrameEvent(e);
            }
        }

        /// <summary>
        /// Builds one line with the direction, the known primitive and object names, and the
        /// payload in hex. Unrecognised type or object codes add no text. Example: a DataField of
        /// 0x01, 0xAB appends " [2]:  01 AB".
        /// </summary>
        private void LogHMIMessageEvent(HMIMessage e, HMIMessageDirection dir)
        {
            string msg = "HMI info: " + dir.ToString() + " message ";


            switch (e.Type)
            {
                case (byte)HMIPrimitives.ANSWER_M:
                    msg += "ANSWER, ";
                    break;
                case (byte)HMIPrimitives.READ_NX:
                    msg += "READ, ";
                    break;
                case (byte)HMIPrimitives.WRITE_NX:
                    msg += "WRITE, ";
                    break;
                case (byte)HMIPrimitives.WRITE_NX_R:
                    msg += "WRITE_WITH_RESPONSE, ";
                    break;
            }
            switch (e.Object)
            {
                case (ushort)HMIGlobalObjects.DATALOGGER_OBJECT:
                    msg += "DATALOGGER_OBJECT ";
                    break;
                case (ushort)HMIGlobalObjects.DATATABLE_OBJECT:
                    msg += "DATATABLE_OBJECT ";
                    break;
                case (ushort)HMIGlobalObjects.FILE_OBJECT:
                    msg += "FILE_OBJECT ";
                    break;
                case (ushort)HMIGlobalObjects.KEYPAD_OBJECT:
                    msg += "KEYPAD_OBJECT ";
                    break;
                case (ushort)HMIGlobalObjects.PARAMETER_ACCESS_OBJECT:
                    msg += "PARAMETER_ACCESS_OBJECT ";
                    break;
                case (ushort)HMIGlobalObjects.PLC_OBJECT:
                    msg += "PLC_OBJECT ";
                    break;
            }
            if (e.DataField != null)
            {
                msg += " [" + e.DataField.Length + "]: ";
                foreach (byte b in e.DataField)
                {
                    msg += " " + b.ToString("X2");
                }
            }

            EventStorage.AddEvent(new DCTEvent(msg, DCTEvent.EventType.Debug));
        }

        private void LogHMIFrameEvent(HMIEventArgs e)
        {
            string msg = "HMI info: ";
            // Any MessageType other than RECEIVED is labelled as sent.
            if (e.MessageType == HMIEventArgs.RECEIVED)
            {
                msg += "Received frame ";
            }
            else
            {
                msg += "Sent frame ";
            }
            switch (e.FrameType)
            {
                case (byte)HMIFrames.BLOCK:
                    msg += "BLOCK ";
                    break;
                case (byte)HMIFrames.LASTBLOCK:
                    msg += "LBLOCK ";
                    break;
                case (byte)HMIFrames.NULL_M:
                    msg += "NULL_M ";
                    break;
                case (byte)HMIFrames.NULL_NX:
                    msg += "NULL_NX ";
                    break;
                case (byte)HMIFrames.POS_ACK:
                    msg += "ACK ";
                    break;
                case (byte)HMIFrames.NEG_ACK:
                    msg += "NAK ";
                    break;
                case (byte)HMIFrames.UNDEFINED:
                    msg += "UNKNOWN ";
                    break;
            }
            if (e.MessageFrame != null)
            {
                msg += " [" + e.MessageFrame.Length + "]: ";
                foreach (byte b in e.MessageFrame)
                {
                    msg += " " + b.ToString("X2");
                }
            }

            EventStorage.AddEvent(new DCTEvent(msg, DCTEvent.EventType.Debug));
        }

        /// <summary>
        /// Logged without checking m_debug. The logic object's own Debug flag, copied from m_debug
        /// at creation, decides what it raises.
        /// </summary>
        private void m_MbootLogic_MbootDebugInfoEvent(object sender, string info)
        {
            EventStorage.AddEvent(new DCTEvent(info, DCTEvent.EventType.Debug));
 
        }

        /// <summary>
        /// Link errors raised while no mode is active, such as before the first Get call or after a
        /// close, are dropped.
        /// </summary>
        private void m_datalink_ErrorInfoEvent(object sender, string info)
        {
            if (m_usedComm != Communication.NoCommunication)
            {
                EventStorage.AddEvent(new DCTEvent(info, DCTEvent.EventType.Error));
            }
        }
    }
}
