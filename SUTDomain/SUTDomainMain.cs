using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using CommInterfaces;
using Mboot;
using FileHandler;
using Serial;
using DCTUtils;
using DCTUtils.EventReporting;
using TcpIp;

namespace SUTDomain
{
    /// <summary>
    /// General MBoot SUT domain object
    /// </summary>
    public class SUTDomainMain
    {
        /// <summary>
        /// PELDEBEX FW delivery VCX file, containing packages/folder/files to be loaded to target drive in order to debug/program it with VDCTool
        /// </summary>
        private VCX m_vcx;

        /// <summary>
        /// File name of [m_vcx]
        /// </summary>
        private string m_VCXFileName = string.Empty;

        /// <summary>
        /// Path to script commands xml file in [m_vcx]
        /// </summary>
        private string m_PackageScriptCommandFilePath = string.Empty;

        /// <summary>
        /// The error that was occurred while processing the VCX file
        /// </summary>
        private string m_ErrorMessage = string.Empty;

        /// <summary>
        /// Holds the temporary files that have been saved to embedded system dirve while starting the communication
        /// </summary>
        private List<string> m_tempFileList = new List<string>();

        /// <summary>
        /// Set by LoadVCXFoldersToDrive and set back to null by the worker when a run ends.
        /// </summary>
        private List<VCXPackage> m_foldersToLoad;

        /// <summary>
        /// Communication settings settable by user in [VDCTool_settings.xml]
        /// </summary>
        private CommunicationSettings m_commSettings;

        /// <summary>
        /// Communication to MCU
        /// </summary>
        private CommunicationHandler m_commHandler;

        /// <summary>
        /// File loader for Mboot
        /// </summary>
        private FileLoader m_fileLoader;

        private string m_loadStatus = string.Empty;

        /// <summary>
        /// If true, loading is in process
        /// </summary>
        private bool m_loading;

        /// <summary>
        /// If true, loading is completed without errors
        /// </summary>
        private bool m_success;

        /// <summary>
        /// Status max value
        /// </summary>
        private uint m_statusMax;

        /// <summary>
        /// Total status value. This is aggregate from all folders to download.
        /// </summary>
        private uint m_statusNow;
        /// <summary>
        /// m_currentFolder and m_maxFolderCount only count included packages that have files, so
        /// the "x/y" status text matches what is actually sent.
        /// </summary>
        private uint m_currentFolder;
        private uint m_maxFolderCount;
        /// <summary>
        /// Last FolderStatusNow value seen by StatusNow. It is the baseline used to add only the
        /// growth since the previous read.
        /// </summary>
        private uint m_last_folder_status;

        private bool m_loadingStarted;

        /// <summary>
        /// Static, so every instance shares it. Raised once per temp-file write, and lowered in
        /// EndWriteCallback.
        /// </summary>
        private static int m_fileSaveSynchronizer = 0;

        /// <summary>
        /// Worker thread
        /// </summary>
        Thread m_workerThread;

        /// <summary>
        /// State of worker
        /// </summary>
        WorkerState m_workerState;

        /// <summary>
        /// Worker state
        /// </summary>
        private enum WorkerState
        {
            Idle,
            LoadFolders
        }

        /// <summary>
        /// Only ParentPackageFailed stops the remaining siblings. ThisPackageFailed only leaves
        /// m_ErrorMessage set.
        /// </summary>
        private enum PackageLoadingStatus
        {
            OK,
            ThisPackageFailed,
            ParentPackageFailed
        }

        public SUTDomainMain()
        {
            m_commSettings = new CommunicationSettings();

            // The worker runs for the object's whole lifetime. Close() ends it with Abort, because
            // the loop never exits on its own.
            m_workerThread = new Thread(this.Working);
            m_workerThread.SetApartmentState(ApartmentState.STA);
            m_workerThread.Start();
        }

        /// <summary>
        /// Thread worker. Other thread than UI thread
        /// </summary>
        void Working()
        {
            // Polls m_workerState about once per millisecond. LoadVCXFoldersToDrive switches it to
            // LoadFolders, and the run below switches it back to Idle.
            while (true)
            {
                switch (m_workerState)
                {
                    case WorkerState.LoadFolders:
                        m_statusNow = 0;
                        m_maxFolderCount = 0;
                        m_currentFolder = 0;
                        uint MaxStatus = 0;
                        m_ErrorMessage = string.Empty;
                        bool errorOccurred = false;
                        try
                        {
                            // A failure here is only logged and loading still goes ahead.
                            // MaxStatus keeps whatever was summed before the failure, since out
                            // arguments write straight into the local.
                            CountMaxStatusForFolders(m_foldersToLoad, out MaxStatus, out m_maxFolderCount);
                        }
                        catch (Exception ex)
                        {
                            EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("SUT_DOMAINMAIN3") + EventDefinitionManager.FormatException(ex.Message), DCTEvent.EventType.Error));
                        }

                        // m_currentFolder is still 0, so the first text reads "Loading module
                        // 0/N.". Reading StatusNow uses m_fileLoader, so CreateCommunication must
                        // have run first.
                        UpdateStatus(true, false, "Loading module " + m_currentFolder + "/" + m_maxFolderCount + ".", MaxStatus, StatusNow);
                        m_loadingStarted = true;

                        bool first = true;
                        foreach (VCXPackage package in m_foldersToLoad)
                        {
                            try
                            {
                                // ThisPackageFailed does not break, so later packages still load.
                                // The message left in m_ErrorMessage is reported as a failure
                                // after the loop.
                                if (LoadPackageToDrive(package, first) == PackageLoadingStatus.ParentPackageFailed)
                                {
                                    break;
                                }
                                first = false;
                            }
                            catch (Exception ex)
                            {
                                EventStorage.AddEvent(new DCTEvent(ex.Message, DCTEvent.EventType.Error));
                                EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("SUT_DOMAINMAIN4").Replace("#PACKAGE_NAME#", package.ContentFile.PackageName), DCTEvent.EventType.Error));
                                m_ErrorMessage = ex.Message;
                                UpdateStatus(false, false, "Failed to load module. Error: " + ex.Message, StatusMax, StatusNow);
                                errorOccurred = true;
                                break;
                            }
                            Thread.Sleep(1);
                        }

                        // Closing runs whatever the outcome, so the link is never left open after
                        // a run.
                        m_loadingStarted = false;

                        try
                        {
                            m_commHandler.CloseAndStopCommunication();
                        }
                        catch (Exception ex)
                        {
                            EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("SUT_DOMAINMAIN5") + EventDefinitionManager.FormatException(ex.Message), DCTEvent.EventType.Error));
                        }

                        // errorOccurred means the catch block already reported the failure.
                        // Otherwise a non-empty message can only come from failed rules.
                        if (!errorOccurred && m_ErrorMessage != string.Empty)
                        {
                            // the rules of a package stopped its loading
                            UpdateStatus(false, false, "Failed to load module. Error: " + m_ErrorMessage, StatusMax, StatusNow);
                        }
                        else if (!errorOccurred)
                        {
                            UpdateStatus(false, true, "All modules loaded. ", StatusMax, StatusNow);
                        }

                        // The list is cleared before the state goes back to Idle. A new request
                        // sets the list before the state, so the worker never starts with a stale
                        // list.
                        m_foldersToLoad = null;
                        m_workerState = WorkerState.Idle;
                        break;

                    case WorkerState.Idle:
                        {
                            Thread.Sleep(1);
                            break;
                        }
                    default:
                        break;
                }
                Thread.Sleep(1);
            }

        }

        /// <summary>
        /// Example: an included package with files, one 100-byte loader file and two file children
        /// of 200 and 300 bytes with an empty Action gives maxStatus 600 and maxfolderCount 1.
        /// </summary>
        private void CountMaxStatusForFolders(List<VCXPackage> folders, out uint maxStatus, out uint maxfolderCount)
        {
            maxStatus = 0;
            maxfolderCount = 0;
            foreach (VCXPackage folder in folders)
            {
                CountMaxStatus(folder, ref maxStatus, ref maxfolderCount);
            }
        }

        /// <summary>
        /// Children are walked even when this folder is excluded, so included packages nested under
        /// an excluded one are still counted.
        /// </summary>
        private void CountMaxStatus(VCXPackage folder, ref uint status, ref uint folderCount)
        {
            if (folder.Include)
            {
                if (folder.HasFiles)
                {
                    folderCount++;
                }

                if (folder.LoaderFile.Count > 0)
                {
                    // Only the first loader file adds to the total.
                    status += (uint)folder.LoaderFile[0].Content.Length;
                }
            }

            foreach (VCXFileSystemElement element in folder.Children)
            {
                // If the file has an action other than sendFile, we still shoudn't increment the counter since nothing is sent
                if (element is VCXFile && folder.Include && ((((VCXFile)element).Action == "") || ((VCXFile)element).Action.ToLower() == "sendfile"))
                {
                    status += (uint)((VCXFile)element).Content.Length;
                }

                if (element is VCXPackage)
                {
                    CountMaxStatus((VCXPackage)element, ref status, ref folderCount);
                }
            }
        }

        private void UpdateStatus(bool loading, bool success, string text, uint statusMax, uint statusNow)
        {
            m_loading = loading;
            m_success = success;
            m_loadStatus = text;
            m_statusMax = statusMax;
            m_statusNow = statusNow;
        }

        /// <summary>
        /// Order per package: the parent's "before" rules (first child only), the parent's rules
        /// for this package's number, this package's own files, its child packages, and last the
        /// parent's "after" rules if this is the parent's last package. Only a failure of the
        /// "before" rules returns ParentPackageFailed.
        /// </summary>
        private PackageLoadingStatus LoadPackageToDrive(VCXPackage package, bool firstInParent)
        {
            if (package.Include)
            {
                // If parent exists, load content data of parent
                if (package.Parent != null)
                {
                    ContentVDB parentContentFile = package.Parent.ContentFile;

                    // Load parents command package first command
                    if (parentContentFile != null)
                    {
                        List<Rule> rulesBefore = new List<Rule>();

                        // this only loads parents single package command, if this package is the first package in parent
                        if (firstInParent)
                        {
                            rulesBefore = parentContentFile.GetRulesBefore(1, false);
                        }

                        List<Rule> rules = parentContentFile.GetRules(package.NumberInParent, false);

                        // If package/folder has vdc commands to be executed...
                        if (rulesBefore.Count > 0 || rules.Count > 0)
                        {
                            // Open communication to MCU
                            if (parentContentFile.UsedProtocol == ContentVDB.Protocol.Mboot)
                            {
                                // Only Mboot and HMI open a link here. With any other protocol the
                                // rules run on whatever link is already open.
                                m_fileLoader.OpenCommunication(CommunicationHandler.Communication.Mboot, 10000); // Open Mboot communication
                            }
                            else if (parentContentFile.UsedProtocol == ContentVDB.Protocol.HMI)
                            {
                                m_fileLoader.OpenCommunication(CommunicationHandler.Communication.HMI, 10000); // Open HMI communication
                            }

                            // Execute optional initial commands for this package from parent package
                            if (firstInParent)
                            {
                                if (!m_fileLoader.ExecuteRules(rulesBefore))
                                {
                                    m_ErrorMessage = "Rules failed before module " + package.ContentFile.PackageName + ".";
                                    return PackageLoadingStatus.ParentPackageFailed;
                                }
                            }

                            // Execute commands for this package
                            if (!m_fileLoader.ExecuteRules(rules))
                            {
                                m_ErrorMessage = "Rules failed for module " + package.ContentFile.PackageName + ".";
                                return PackageLoadingStatus.ThisPackageFailed;
                            }
                        }
                    }
                }

                // Load content data of this package.
                if (package.HasFiles)
                {
                    // The pre-increment makes the shown index 1-based, e.g. "Loading module 1/3."
                    // for the first package with files.
                    UpdateStatus(true, false, "Loading module " + ++m_currentFolder + "/" + m_maxFolderCount + ".", StatusMax, StatusNow);

                    // Any protocol other than Mboot is sent over HMI.
                    if (package.ContentFile.UsedProtocol == ContentVDB.Protocol.Mboot)
                    {
                        // Force new communication
                        m_fileLoader.OpenCommunication(CommunicationHandler.Communication.Mboot, 10000); // Open Mboot communication
                        m_fileLoader.LoadPackageToDrive(package);
                    }
                    else
                    {
                        // Force new communication
                        m_fileLoader.OpenCommunication(CommunicationHandler.Communication.HMI, 10000); // Open HMI communication
                        m_fileLoader.LoadPackageToDrive(package);
                    }
                }
            }

            // Child packages are visited even when this package is excluded. This matches how
            // CountMaxStatus counts them.
            bool first = true;
            foreach (VCXFileSystemElement element in package.Children)
            {
                // A child's ParentPackageFailed stops only its siblings. This method still runs
                // its own "after" rules and can return OK, so that status does not climb past one
                // level. A child's ThisPackageFailed is ignored here.
                if (element is VCXPackage && LoadPackageToDrive((VCXPackage)element, first) == PackageLoadingStatus.ParentPackageFailed)
                {
                    break;
                }
                // first turns false after the first child of any kind. A package that comes after
                // a file child is therefore not treated as first and gets no "before" rules.
                first = false;
            }

            // This is last package of parent package. Load parents command package command
            if (package.Include == true && package.LastPackage == true && package.Parent != null)
            {
                ContentVDB parentContentFile = package.Parent.ContentFile;

                // Load parents command package Next command
                if (parentContentFile != null)
                {
                    List<Rule> rules = parentContentFile.GetRulesAfter(package.NumberInParent, false);

                    // If package/folder has vdc commands to be executed...
                    if (rules.Count > 0)
                    {
                        // Open communication to MCU
                        if (parentContentFile.UsedProtocol == ContentVDB.Protocol.Mboot)
                        {
                            m_fileLoader.OpenCommunication(CommunicationHandler.Communication.Mboot, 10000); // Open Mboot communication
                        }
                        else
                        {
                            m_fileLoader.OpenCommunication(CommunicationHandler.Communication.HMI, 10000); // Open HMI communication
                        }

                        // Execute commands after this package from parent package
                        if (!m_fileLoader.ExecuteRules(rules))
                        {
                            m_ErrorMessage = "Rules failed after module " + package.ContentFile.PackageName + ".";
                            return PackageLoadingStatus.ThisPackageFailed;
                        }
                    }
                }
            }

            return PackageLoadingStatus.OK;
        }

        /// <summary>
        /// Save resource files LoaderDLL.dll and ScriptCommands.VCX to the %TEMP% directory
        /// 
        /// The add to a list tempFilesList
        /// </summary>
        private void SaveFilesToTempDirectory()
        {
            try
            {
                ManualResetEvent manualEvent = new ManualResetEvent(false);
                byte[] content = null;
                string filename = string.Empty;
                FileStream stream = null;

                // The counter is raised before BeginWrite, so the callback's decrement cannot run
                // first and let the wait loop below end early.
                Interlocked.Increment(ref m_fileSaveSynchronizer); //Insert LoaderDLL.dll
                content = m_vcx.MbootLogicDLL.Content;
                filename = System.IO.Path.GetTempFileName();
                m_tempFileList.Add(filename);
                stream = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, 4096, true);
                stream.BeginWrite(content, 0, content.Length, new AsyncCallback(EndWriteCallback), new State(stream, content, manualEvent));

                Interlocked.Increment(ref m_fileSaveSynchronizer); //Insert package script commands xml file
                content = m_vcx.ScriptCommandsXML.Content;
                // The script commands file is the second temp file. Its path is kept for
                // InitMbootLogic, while the DLL path lives only in m_tempFileList.
                m_PackageScriptCommandFilePath = filename = System.IO.Path.GetTempFileName();
                m_tempFileList.Add(filename);
                stream = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, 4096, true);
                stream.BeginWrite(content, 0, content.Length, new AsyncCallback(EndWriteCallback), new State(stream, content, manualEvent));

                // The wait gives up after about 1000 one-millisecond sleeps and returns without an
                // error. The callback lowers the counter once a write ends, not once the read-back
                // check is done.
                int wait_for_max = 0;

                //Wait until the files are written to the disk
                while (m_fileSaveSynchronizer != 0)
                {
                    wait_for_max++;
                    Thread.Sleep(1);
                    if (wait_for_max > 1000)
                    {
                        break;
                    }
                }
            }
            catch (IOException err)
            {
                // Only IOException is wrapped. Other exceptions pass through unchanged to LoadVCX,
                // which logs them.
                throw new Exception("Failed to save logic files to the disk. Reason: " + err.Message);
            }
        }

        /// <summary>
        /// Gets the DLL file data from disk using the specified filepath
        /// </summary>
        /// <param name="filePath">The DLL file to read</param>
        /// <returns>Returns the DLL file data</returns>
        private byte[] GetDLLFileData(string filePath)
        {
            ManualResetEvent manualEvent = new ManualResetEvent(false);
            FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None, 4096, true);
            byte[] fileData = new byte[stream.Length];
            stream.BeginRead(fileData, 0, fileData.Length, new AsyncCallback(EndReadCallback), new State(stream, fileData, manualEvent));
            return fileData;
        }

        private Stream GetEmbeddedFile(System.Reflection.Assembly assembly, string fileName)
        {
            return GetEmbeddedFile(assembly.GetName().Name, fileName);
        }

        private Stream GetEmbeddedFile(string assemblyName, string fileName)
        {
            try
            {
                System.Reflection.Assembly assembly = System.Reflection.Assembly.Load(assemblyName);
                // The resource is looked up as "<assemblyName>.<fileName>". Load errors and
                // missing resources both come back as an Exception prefixed with the assembly
                // name.
                System.IO.Stream stream = assembly.GetManifestResourceStream(assemblyName + "." + fileName);
                if (stream == null)
                {
                    throw new Exception("Could not locate embedded resource '" + fileName + "' in assembly '" + assemblyName + "'");
                }
                return stream;
            }
            catch (Exception e)
            {
                throw new Exception(assemblyName + ": " + e.Message);
            }
        }

        /// <summary>
        /// Called on Closing of the application. Clears temp files
        /// </summary>
        private void DeleteTemporaryFiles()
        {
            try
            {
                // The first failing delete stops the loop, so later files stay on disk. The list
                // is not cleared afterwards.
                foreach (string file in m_tempFileList)
                {
                    //Delete the file if it exists
                    if (File.Exists(file))
                    {
                        File.Delete(file);
                    }
                }
            }
            catch (Exception err)
            {
                throw new Exception("Failed to delete temporary files. Reason: " + err.Message);
            }
        }

        /// <summary>
        /// Close serial port communication to target MCU
        /// </summary>
        public void CloseCommunication()
        {
            try
            {
                if (m_commHandler != null)
                {
                    m_commHandler.Close();
                    // Only the handler reference is dropped. m_fileLoader is kept and is replaced
                    // on the next CreateCommunication.
                    m_commHandler = null;
                }
                if (m_fileLoader != null)
                {
                    m_fileLoader.Close();
                }
            }
            catch (Exception e)
            {
                EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("SUT_DOMAINMAIN5") + EventDefinitionManager.FormatException(e.Message), DCTEvent.EventType.Error));
            }
        }

        /// <summary>
        /// Closes the domain. Typically called when the tool exits.
        /// </summary>
        public void Close()
        {
            try
            {
                this.CloseCommunication();

                // The link is closed before the worker is aborted, and temp files are deleted last
                // so that nothing still uses them.
                if (m_workerThread.ThreadState != System.Threading.ThreadState.Aborted)
                {
                    m_workerThread.Abort();
                }
                this.DeleteTemporaryFiles();
            }
            catch (Exception err)
            {
                throw new Exception("Failed to close domain. Reason: " + err.Message);
            }
        }

        /// <summary>
        /// Create Mboot communication object CloseCommunication()
        /// </summary>
        /// <param name="debug">Debug boolean from (VDCToolUI.cs) UI to pass on into the Communication handler</param>
        /// <param name="UIEnabled">boolean if the UI is currently enabled (logos, reset counters, ....). Default true</param>
        /// <returns>Returns status of operation as boolean</returns>
        public bool CreateCommunication(bool debug, bool UIEnabled)
        {
            try
            {
                if (m_commHandler != null)
                {
                    // Any earlier handler is closed before it is replaced, so two links to the MCU
                    // are never held at once.
                    m_commHandler.Close();
                }

                // A non-empty IP selects TCP no matter what ComPort holds.
                if (m_commSettings.IP != string.Empty)
                {
                    IDataLinkLayer tcpCom = new TCPComm(new TCPCommSettings(m_commSettings.IP, m_commSettings.Socket, (int)m_commSettings.HMIMaxMessage, 2));

                    m_commHandler = new CommunicationHandler(tcpCom, m_commSettings);
                }
                else
                {
                    SerialPortSettings serialPortSettings = new SerialPortSettings();
                    serialPortSettings.BaudRate = m_commSettings.Baudrate;
                    serialPortSettings.PortName = m_commSettings.ComPort;

                    m_commHandler = new CommunicationHandler(new SerialComm(serialPortSettings), m_commSettings);
                }
                m_commHandler.Debug = debug;
                // The Mboot logic is set up only when a VCX with a logic DLL is loaded. LoadVCX
                // must run first so the script commands path is filled in.
                if (m_vcx != null && m_vcx.MbootLogicDLL != null)
                {
                    m_commHandler.InitMbootLogic(m_vcx.MbootLogicDLL.Content, m_PackageScriptCommandFilePath);
                }
                if (m_fileLoader != null)
                {
                    m_fileLoader.Close();
                }
                m_fileLoader = new FileLoader(m_commHandler, debug, UIEnabled, m_commSettings.FileSendBlockSize);
                return true;
            }
            catch (Exception e)
            {
                EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("SUT_DOMAINMAIN7") + EventDefinitionManager.FormatException(e.Message), DCTEvent.EventType.Error));
                return false;
            }
        }

        /// <summary>
        /// Release VCX file from the VFile object
        /// </summary>
        public void ReleaseVCX()
        {
            if (m_vcx != null)
            {
                m_vcx.ReleaseVCX();
                m_vcx = null;
            }
        }

        /// <summary>
        /// Loads VCX file and parses its content.
        ///
        /// Now, we support VFile, that's why we use VCX
        /// </summary>
        /// <param name="fileName">File path and name to load</param>
        /// <returns>Returns status of operation as boolean</returns>
        public bool LoadVCX(string fileName)
        {
            int syntaxVer = 0;
            int supportedVCXver = SUTSettings.SupportedVCXVersion;

            try
            {
                m_VCXFileName = fileName;
                // Cleared first, so a failed load leaves no VCX behind. m_VCXFileName still takes
                // the new name either way.
                m_vcx = null;

                if (fileName != string.Empty)
                {
                    //Create a VCX object from the received file name
                    m_vcx = new VCX(fileName);

                    // A newer syntax version only raises a warning. A version string that does not
                    // parse is skipped without any event.
                    if (int.TryParse(m_vcx.RootFolder.ContentFile.SyntaxVer, out syntaxVer) && syntaxVer > supportedVCXver)
                    {
                        EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("SUT_DOMAINMAIN2")
                            .Replace("#FILENAME#", fileName)
                            .Replace("#SYNTAX_VERSION#", syntaxVer.ToString())
                            .Replace("#SUPPORTED_VERSION#", supportedVCXver.ToString()), DCTEvent.EventType.Warning));
                    }

                    //Save nessessary files to the default temp directory
                    if (m_vcx.MbootLogicDLL != null)
                    {
                        SaveFilesToTempDirectory();
                    }
                }
                else
                {
                    throw new Exception("File not selected yet.");
                }
                return true;
            }
            catch (Exception err)
            {
                EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("SUT_DOMAINMAIN1") + EventDefinitionManager.FormatException(err.Message), DCTEvent.EventType.Error));
                return false;
            }
        }

        /// <summary>
        /// Load packages and folders defined in list to drvie
        /// </summary>
        /// <param name="folders">List of packages and folders to load</param>
        public void LoadVCXFoldersToDrive(List<VCXPackage> folders)
        {
            string logMessage = string.Empty;

            if (m_commSettings.IP != string.Empty)
            {
                logMessage = "Starting to load file: " + m_VCXFileName + ", IP: " + m_commSettings.IP + ", Port: " + m_commSettings.Socket;
            }
            else
            {
                logMessage = "Starting to load file: " + m_VCXFileName + ", Port: " + m_commSettings.GetSerialPortFriendlyName(m_commSettings.ComPort) + ", Baud rate: " + m_commSettings.Baudrate;
            }

            // m_commHandler must exist here, so CreateCommunication has to succeed before a load
            // is requested.
            if (m_commHandler.Debug)
            {
                EventStorage.AddEvent(new DCTEvent(logMessage, DCTEvent.EventType.Debug_Communication));
            }

            EventStorage.AddEvent(new DCTEvent(logMessage, DCTEvent.EventType.Info));

            // The list must be assigned before the state change, because the worker reads it as
            // soon as it sees LoadFolders.
            m_foldersToLoad = folders;
            m_workerState = WorkerState.LoadFolders;
        }

        /// <summary>
        /// Callbacks from asynchronous file saving to disk
        /// </summary>
        private static void EndWriteCallback(IAsyncResult asyncResult)
        {
            State state = (State)asyncResult.AsyncState;
            FileStream stream = state.FStream;
            // Once the write ends, the stream is rewound and the data is read back into ReadArray
            // so EndReadCallback can compare it with what was written.
            stream.EndWrite(asyncResult);
            stream.Position = 0;
            asyncResult = stream.BeginRead(state.ReadArray, 0, state.ReadArray.Length, new AsyncCallback(EndReadCallback), state);
            Console.WriteLine("End Write Callback");
            // The decrement runs after the read-back has only been started, so the wait in
            // SaveFilesToTempDirectory does not wait for the check.
            Interlocked.Decrement(ref m_fileSaveSynchronizer);
        }

        /// <summary>
        /// Callbacks from asynchronous file reading from disk
        /// </summary>
        private static void EndReadCallback(IAsyncResult asyncResult)
        {
            State state = (State)asyncResult.AsyncState;
            int count = state.FStream.EndRead(asyncResult);
            int i = 0;

            //Verify that the file is not corrupted
            while (i < count)
            {
                // The index is advanced inside the comparison, so each byte pair up to count is
                // checked exactly once.
                if (state.ReadArray[i] != state.WriteArray[i++])
                {
                    // On a mismatch the stream is closed but ManualEvent is not set.
                    EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("SUT_DOMAINMAIN6"), DCTEvent.EventType.Error));
                    state.FStream.Close();
                    return;
                }
            }
            state.FStream.Close();
            state.ManualEvent.Set();
        }

        /// <summary>
        /// Return VCX file object
        /// </summary>
        public VCX VCXObject
        {
            get
            {
                return m_vcx;
            }
        }

        /// <summary>
        /// Return settings related to communication
        /// </summary>
        public CommunicationSettings CommunicationSettings
        {
            get
            {
                return m_commSettings;
            }
        }

        /// <summary>
        /// Return file name path of loaded VCX file
        /// </summary>
        public string FileName
        {
            get
            {
                return m_VCXFileName;
            }
        }

        /// <summary>
        /// Return status of loading packages folders to drive. If true, worker thread is busy.
        /// </summary>
        public bool Loading
        {
            get
            {
                return m_loading;
            }
        }

        /// <summary>
        /// Return status of loading packages folders to drive. If true all loaded without errors.
        /// </summary>
        public bool Success
        {
            get
            {
                return m_success;
            }
        }

        /// <summary>
        /// Return last loading error
        /// </summary>
        public string ErrorMessage
        {
            get
            {
                return m_ErrorMessage;
            }
        }

        /// <summary>
        /// Return text status of loading. This text is shown in UI.
        /// </summary>
        public string LoadStatus
        {
            get
            {
                return m_loadStatus;
            }
        }

        /// <summary>
        /// Return status of packages and folders loading.
        /// </summary>
        public uint StatusMax
        {
            get
            {
                return m_statusMax;
            }
        }

        /// <summary>
        /// Return counter of loading process.
        /// </summary>
        public uint StatusNow
        {
            get
            {
                uint folderStatusNow = m_fileLoader.FolderStatusNow;
                // A drop in the loader's counter means a new folder has started, so the baseline
                // goes back to 0. Example: last 800, now 200 adds 200; last 300, now 500 adds 200.
                if (folderStatusNow < m_last_folder_status)
                {
                    m_last_folder_status = 0;
                }
                // This getter changes state, so every read (including the UpdateStatus calls) adds
                // any new progress to the total.
                m_statusNow = m_statusNow + (folderStatusNow - m_last_folder_status);
                m_last_folder_status = folderStatusNow;
                return m_statusNow;
            }
        }

        /// <summary>
        /// Access to file load objects. Not in use in VFile product.
        /// </summary>
        public FileLoader FileLoader
        {
            get
            {
                return m_fileLoader;
            }
        }

        /// <summary>
        /// Return status of loading. Only true while loading is on-going.
        /// </summary>
        public bool LoadingStarted
        {
            get
            {
                return m_loadingStarted;
            }
        }

        public string CurrentVCXPackage
        {
            // Returns the text after the last backslash, e.g. "dir\fw.vcx" gives "fw.vcx". With no
            // backslash, LastIndexOf gives -1 and the whole name is returned.
            get { return m_VCXFileName.Substring(m_VCXFileName.LastIndexOf('\\') + 1, m_VCXFileName.Length - m_VCXFileName.LastIndexOf('\\') - 1); }
        }
    }
}
