/*
 * Loads a package's files onto a device over one of two channels, HMI or Mboot, which the
 * communication handler selects. OpenCommunication must run before any load. On HMI it waits for
 * the device to go online and then builds the message interface and file actions; on Mboot it only
 * fetches the Mboot logic. LoadPackageToDrive totals the bytes to send, evaluates the package's
 * rules, and passes each file element to ExecuteFileAction, which either streams the data in
 * chunks or issues a single command. Rules are checked by querying a value and comparing it with
 * the rule's min/max, and a failed rule triggers the rule's action. Progress is kept in separate
 * file and folder status fields that callers poll through the properties, and a 10 ms timer
 * measures the connect timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.IO;

namespace SUTDomain
{
    /// <summary>
    /// Class which handles file loading
    /// </summary>
    public class FileLoader
    {
        /// <summary>
        /// Private variables
        /// </summary>
        private CommunicationHandler m_commHandler;
        /// <summary>
        /// Assigned only in OpenCommunication, once the HMI link reports online. The HMI-path
        /// methods dereference it, so OpenCommunication(HMI) must have succeeded before they run.
        /// </summary>
        private EMI.ExternalMessageInterface2 m_EMI;
        /// <summary>
        /// Wraps m_EMI for the single-command file operations (delete, delete folder, make and
        /// remove directory) used by ExecuteFileAction.
        /// </summary>
        private EMI.FileActions m_fileActions;
        /// <summary>
        /// Fetched from the communication handler in OpenCommunication; its mode is polled there
        /// and checked again before each HMI file action.
        /// </summary>
        private HMI.HMIMain m_HMI;
        /// <summary>
        /// Set only by OpenCommunication(Mboot). The File* properties read it whenever the
        /// handler's UsedCommunication is Mboot.
        /// </summary>
        private Mboot.ISUTMbootLogic m_MbootLogic;

        /// <summary>
        /// Variables
        /// </summary>
        private bool m_folder_loading;
        /// <summary>
        /// Folder totals are measured in bytes across the whole package: max is the sum of sent
        /// file sizes, and now grows by each chunk written or by Mboot progress deltas.
        /// </summary>
        private uint m_folder_statusMax;
        private uint m_folder_statusNow;
        private bool m_file_loading;
        /// <summary>
        /// File totals describe the file currently being processed. On Mboot these local fields are
        /// bypassed by the properties.
        /// </summary>
        private uint m_file_statusMax;
        private uint m_file_statusNow;
        private string m_file_loadStatus = string.Empty;
        private string m_folder_loadStatus = string.Empty;
        /// <summary>
        /// Used by Rule_GetValue to turn the raw variable bytes returned by the device into the
        /// rule's result text.
        /// </summary>
        private CommUtils.IECTypeConverter m_typeConverter = new CommUtils.IECTypeConverter();
        /// <summary>
        /// Upper bound on the bytes per WriteFile call in LoadFileToDrive. The constructor always
        /// replaces the 250 default.
        /// </summary>
        private uint m_maxMessageSize = max_message_size;
        /// <summary>
        /// Last Mboot file progress seen by the FileStatusNow getter, so that each read adds only
        /// the increase since the previous read to folder progress.
        /// </summary>
        private uint m_last_file_status = 0;
        private const uint max_message_size = 250;
        /// <summary>
        /// Approximates elapsed milliseconds: the timer adds 10 per tick, and OpenCommunication
        /// resets it to 0 before waiting. It is touched with Interlocked because the timer callback
        /// runs on a thread-pool thread.
        /// </summary>
        private int m_connectTimeoutCounter = 0;
        private System.Threading.TimerCallback m_FileLoaderTimerCallback;
        private System.Threading.Timer m_FileLoaderTimer;
        /// <summary>
        /// Gates LogDebugInfo and the forwarding of EMI error events to event storage.
        /// </summary>
        private bool m_debug;
        /// <summary>
        /// Decides whether a warning rule (action 1) shows a Yes/No dialog or is accepted
        /// automatically.
        /// </summary>
        private bool m_UIEnabled;

        #region CONTSRUCTORS
        /// <summary>
        /// FileLoader constructor
        /// </summary>
        /// <param name="communication"> Initialized communication handler </param>
        public FileLoader(CommunicationHandler communication, bool debug, bool UIEnabled, uint maxMessageSize)
        {
            m_debug = debug;
            m_UIEnabled = UIEnabled;
            // Caps the chunk size for HMI file writes; see the chunking loop in LoadFileToDrive.
            m_maxMessageSize = maxMessageSize;
            m_commHandler = communication;

            m_FileLoaderTimerCallback = new System.Threading.TimerCallback(FileLoaderTimerEvent);
            m_FileLoaderTimer = new System.Threading.Timer(m_FileLoaderTimerCallback);

            // Due time 0 and period 10 start the ticks at once, every 10 ms. Each tick adds 10 to
            // the counter, so it tracks roughly how many milliseconds have passed since its last
            // reset.
            m_FileLoaderTimer.Change(0, 10);
        }

        private void FileLoaderTimerEvent(object obj)
        {
            // Atomic add because this runs on a timer thread while OpenCommunication reads and
            // resets the same field.
            Interlocked.Add(ref m_connectTimeoutCounter, 10);
        }

        /// <summary>
        /// Stops the timer of the connect wait. Called when the communication is closed or replaced.
        /// </summary>
        public void Close()
        {
            // Disposing the timer stops further ticks, so the connect counter stops advancing
            // after this call.
            m_FileLoaderTimer.Dispose();
        }
        #endregion

        /// <summary>
        /// Updates loading status.
        /// </summary>
        private void UpdateFolderLoadingStatus(bool loading, string text, uint statusMax, uint statusNow)
        {
            // Replaces all four folder fields together. Callers that only advance progress pass
            // FolderLoadStatus and FolderStatusMax back in unchanged.
            m_folder_loading = loading;
            m_folder_loadStatus = text;
            m_folder_statusMax = statusMax;
            m_folder_statusNow = statusNow;
        }

        /// <summary>
        /// Updates file loading status.
        /// </summary>
        /// <param name="loading"> true: still loading. </param>
        /// <param name="text"> new text. </param>
        private void UpdateFileLoadingStatus(bool loading, string text, uint statusMax, uint statusNow)
        {
            // Same pattern as the folder update, for the file currently being processed; the
            // values are read back through the File* properties.
            m_file_loading = loading;
            m_file_loadStatus = text;
            m_file_statusMax = statusMax;
            m_file_statusNow = statusNow;
        }

        /// <summary>
        /// Logs text to event storage
        /// </summary>
        /// <param name="message"> text </param>
        private void LogDebugInfo(string message)
        {
            // Any failure while storing the event is rethrown as a plain Exception carrying only
            // the inner message, so a logging failure aborts whatever load step called this.
            try
            {
                // Nothing is stored unless debug was enabled in the constructor.
                if (m_debug)
                {
                    DCTUtils.EventReporting.EventStorage.AddEvent(new DCTUtils.EventReporting.DCTEvent(message, DCTUtils.EventReporting.DCTEvent.EventType.Information));
                }
            }
            catch (Exception e)
            {
                throw new Exception("Failed to log debug info. " + e.Message);
            }
        }

        #region Communication
        /// <summary>
        /// Opens requested communication
        /// </summary>
        /// <param name="comm">communication type</param>
        public void OpenCommunication(CommunicationHandler.Communication comm, uint timeoutInMs)
        {
            if (comm == CommunicationHandler.Communication.HMI)
            {
                // Zero max and current are reported while the connection is being opened.
                UpdateFolderLoadingStatus(true, "Opening HMI communication...", 0, 0);
                m_HMI = m_commHandler.GetHMICommunication();

                // Restarts the timeout measurement from now; Exchange keeps the write atomic
                // against the timer thread.
                Interlocked.Exchange(ref m_connectTimeoutCounter, 0);

                // Polls the HMI mode about every millisecond until the timer-driven counter
                // reaches timeoutInMs. For example, timeoutInMs 3000 allows about 300 timer ticks
                // before giving up.
                while (m_connectTimeoutCounter < timeoutInMs)
                {
                    if (m_HMI.GetMode() == CommInterfaces.CommunicationModes.Online)
                    {
                        // The message interface and file actions are built only after the link is
                        // online. Each successful call creates fresh instances and attaches this
                        // object's error and debug handlers to them.
                        m_EMI = new EMI.ExternalMessageInterface2(m_HMI);
                        m_EMI.ErrorReceivedEvent += new EMI.ExternalMessageInterface.EMIErrorEventHandler(m_EMI_ErrorReceivedEvent);
                        m_fileActions = new EMI.FileActions(m_EMI);
                        m_fileActions.DebugInfoEvent += new EMI.DebugInfoEventDelegate(m_fileActions_DebugInfoEvent);

                        // Max 1 and current 0 mark an idle status after a successful connect.
                        UpdateFolderLoadingStatus(false, "", 1, 0);
                        return;
                    }

                    Thread.Sleep(1);
                }

                // Reached only when the counter hits the timeout without the mode ever becoming
                // Online.
                throw new Exception("Unable to go online.");
            }
            else if (comm == CommunicationHandler.Communication.Mboot)
            {
                // Only the logic object is fetched here. The Mboot connection itself is made later
                // by Connect calls in LoadPackageToDrive.
                m_MbootLogic = m_commHandler.GetMbootLogicCommunication();
            }

            // After the Mboot branch, or for any other communication type, the folder status is
            // reset to idle.
            UpdateFolderLoadingStatus(false, "", 1, 0);
        }

        #endregion

        #region Folder loader
        /// <summary>
        /// Loads a package
        /// </summary>
        /// <param name="package">package to be loaded</param>
        public void LoadPackageToDrive(FileHandler.VCXPackage package)
        {
            #region Local declarations
            // The content file supplies the rule lists, the loader selection data, the route and
            // the reset command used below.
            FileHandler.ContentVDB contentFile = package.ContentFile;
            uint statusMax = 0;
            uint statusNow = 0;
            bool folderLoaded = false;
            int fileCount = 0;

            // Both statuses start idle, so progress from a previous package does not carry over.
            UpdateFileLoadingStatus(false, "", 1, 0);
            UpdateFolderLoadingStatus(false, "", 1, 0);

            // Totals the bytes of the files that will actually be sent, meaning elements whose
            // action is empty or "sendfile" (any case). For example, sendfile files of 1000 and
            // 500 bytes plus a DEL entry give statusMax 1500.
            foreach (FileHandler.VCXFileSystemElement elem in package.Children)
            {
                if (elem is FileHandler.VCXFile)
                {
                    if (((FileHandler.VCXFile)elem).Action == "" || ((FileHandler.VCXFile)elem).Action.ToLower() == "sendfile")
                    {
                        statusMax += (uint)((FileHandler.VCXFile)elem).Content.Length;
                    }
                }
            }
            #endregion

            #region LOAD TO DRIVE
            if (m_commHandler.UsedCommunication == CommunicationHandler.Communication.HMI)
            {
                // The folder status now carries the byte total computed above and starts at 0.
                UpdateFolderLoadingStatus(true, "Loading " + package.ContentFile.PackageName + ".", statusMax, statusNow);
                LogDebugInfo("Loading " + package.ContentFile.PackageName + ".");

                // Pre-loader rules run on HMI too, but their boolean result is not checked. Only
                // an action that throws stops the load here.
                ExecuteRules(contentFile.GetPreLoaderFileRules());

                // handle rules for package
                if (!ExecuteRules(contentFile.GetRules(fileCount, true)))
                {
                    // Package-level rules are requested with fileCount 0. If they fail, the method
                    // returns with folderLoaded false, so no "loaded" status is written.
                    return;
                }

                // handle rules before every file load
                foreach (FileHandler.VCXFileSystemElement elem in package.Children)
                {
                    // The counter rises for every child, files or not, so the value passed to
                    // GetRules is the 1-based position of the element in Children.
                    fileCount++;

                    if (elem is FileHandler.VCXFile)
                    {
                        // rules return false if operation should be cancelled.
                        if (!ExecuteRules(contentFile.GetRules(fileCount, true)))
                        {
                            // A failed per-file rule skips only this element; the loop continues
                            // with the next one.
                            continue;
                        }

                        // On HMI, a false result from the action aborts the whole package with an
                        // exception naming the file.
                        if (!ExecuteFileAction((FileHandler.VCXFile)elem))
                        {
                            throw new Exception("Failed to execute action with file  " + ((FileHandler.VCXFile)elem).PathOnDrive + ".");
                        }
                    }
                }

                // After-rules receive the final count, which equals the number of children. Their
                // result is not checked.
                ExecuteRules(contentFile.GetRulesAfter(fileCount, true));

                folderLoaded = true;
            }
            #region MBOOT
            else if (m_commHandler.UsedCommunication == CommunicationHandler.Communication.Mboot)
            {
                // Mboot starts with a connecting status. The byte total is reported only once the
                // connection is up.
                UpdateFolderLoadingStatus(true, "Mboot connecting...", 0, 0);

                // handle file loader rules.
                List<FileHandler.Rule> preLoaderFileRules = contentFile.GetPreLoaderFileRules();

                /* if file has loader package */
                if (contentFile.LoaderCode.Count != 0)
                {
                    // handle pre loading rules and execute first matching loaderfile rule to mboot...
                    if (package.LoaderFile == null)
                    {
                        // Loader code is present, so a loader file list is required.
                        throw new Exception("Bootloader not found.. ");
                    }

                    // Index of the chosen loader. It stays 0 when there are no pre-loader rules,
                    // so the first loader is used.
                    int rulesResult = 0;
                    bool rulesDone = false;
                    if (preLoaderFileRules.Count > 0)
                    {
                        UpdateFolderLoadingStatus(true, "Mboot connecting...", 0, 0);
                        // A first connect without loader content lets the pre-loader rules query
                        // the device through Mboot before a loader is chosen.
                        m_MbootLogic.Connect(null, contentFile.Route, string.Empty, string.Empty, string.Empty, contentFile.ResetCommand);

                        // find first matching loaderfile (rules in the same order as loader files)
                        for (int i = 0; i < preLoaderFileRules.Count; ++i)
                        {
                            // Rules map to loader files by position, and the first passing rule
                            // picks the index. For example, if rule 0 fails and rule 1 passes,
                            // rulesResult becomes 1 and LoaderFile[1] is sent. A failing
                            // non-optional rule also runs its action inside ExecuteRules, and that
                            // action may throw.
                            if (ExecuteRule(preLoaderFileRules[i]))
                            {
                                rulesResult = i;
                                rulesDone = true;
                                break;
                            }
                        }

                        if (!rulesDone)
                        {
                            // None of the pre-loader rules passed, so no loader can be chosen.
                            throw new Exception("Failed to find suitable loader file.");
                        }
                    }

                    // add selected loader to statusMax...
                    if (package.ContentFile.LoaderCode[rulesResult] != string.Empty)
                    {
                        // Only a non-empty loader code entry at the chosen index adds that
                        // loader's size to the folder total.
                        statusMax += (uint)package.LoaderFile[rulesResult].Content.Length;
                    }

                    UpdateFolderLoadingStatus(true, "Mboot connecting & sending loaderfile...", 0, 0);
                    LogDebugInfo("Loaderfile number " + (rulesResult + 1) + "/" + package.LoaderFile.Count + " selected.");
                    // The second connect sends the chosen loader. Its path, address and key come
                    // from the content file lists at the same rulesResult index.
                    m_MbootLogic.Connect(package.LoaderFile[rulesResult].Content, contentFile.Route, FileHandler.ContentVDB.GetStringFromList(contentFile.LoaderPath, rulesResult),
                        FileHandler.ContentVDB.GetStringFromList(contentFile.LoaderAddress, rulesResult), FileHandler.ContentVDB.GetStringFromList(contentFile.LoaderKey, rulesResult), contentFile.ResetCommand);

                }
                /* else handle file loader rules and continue */
                else
                {
                    // Without loader code, the pre-loader rules still run with their result
                    // ignored, and the connect carries no loader.
                    ExecuteRules(preLoaderFileRules);
                    m_MbootLogic.Connect(null, contentFile.Route, string.Empty, string.Empty, string.Empty, contentFile.ResetCommand);
                }

                // if mboot communication opened succesfully...
                UpdateFolderLoadingStatus(true, "Loading " + package.ContentFile.PackageName + ".", statusMax, statusNow);

                // Reading FileStatusNow in Mboot mode triggers the property's side effect of
                // syncing folder progress with the Mboot file progress.
                uint tempFileNow = FileStatusNow;

                if (!ExecuteRules(contentFile.GetRules(fileCount, true)))
                {
                    // As on HMI, failing package-level rules end the load without the "loaded"
                    // status.
                    return;
                }

                // handle rules before every file load
                foreach (FileHandler.VCXFileSystemElement elem in package.Children)
                {
                    fileCount++;

                    if (elem is FileHandler.VCXFile)
                    {
                        // rules return false if operation should be cancelled.
                        if (!ExecuteRules(contentFile.GetRules(fileCount, true)))
                        {
                            continue;
                        }

                        // The return value is not checked here. On Mboot, ExecuteFileAction either
                        // returns true or throws.
                        ExecuteFileAction((FileHandler.VCXFile)elem);
                    }
                }

                // After-rules run with the total child count; their result is ignored.
                ExecuteRules(contentFile.GetRulesAfter(fileCount, true));

                folderLoaded = true;
            }
            #endregion

            #endregion

            #region LOAD COMPLETED
            if (folderLoaded)
            {
                // Passes the current folder max and now back, so the final progress figures stay
                // visible alongside the completion message.
                UpdateFolderLoadingStatus(true, "Module " + package.ContentFile.PackageName + " loaded.", FolderStatusMax, FolderStatusNow);
            }
            #endregion
        }

        /// <summary>
        /// Executes a file action
        /// </summary>
        /// <param name="file">file to use</param>
        /// <returns>true if successfull</returns>
        public bool ExecuteFileAction(FileHandler.VCXFile file)
        {
            // Stays false when the HMI link is not online, so only the Attrib check at the end can
            // turn that case into success.
            bool result = false;

            #region HMI FILE LOADER
            if (m_commHandler.UsedCommunication == CommunicationHandler.Communication.HMI)
            {
                // When the link is offline, no action is attempted and control falls through to
                // the Attrib check below.
                if (m_HMI.GetMode() == CommInterfaces.CommunicationModes.Online)
                {
                    // The action is matched case-insensitively. Any value other than the four
                    // commands, including empty or SENDFILE, streams the content through
                    // LoadFileToDrive.
                    switch (file.Action.ToUpper())
                    {
                        #region DELETE FILE
                        case "DEL":
                            // Commands that move no data set the file status to 0 of 0.
                            UpdateFileLoadingStatus(true, "Deleting " + file.PathOnDrive, 0, 0);
                            result = m_fileActions.DeleteFile(file.PathOnDrive);
                            break;
                        #endregion
                        #region DELETE FOLDER
                        case "DELTREE":
                            UpdateFileLoadingStatus(true, "Deleting folder " + file.PathOnDrive, 0, 0);
                            result = m_fileActions.DeleteFolder(file.PathOnDrive);
                            break;
                        #endregion
                        #region MAKE DIRECTORY
                        case "MKDIR":
                            UpdateFileLoadingStatus(true, "Making directory " + file.PathOnDrive, 0, 0);
                            result = m_fileActions.MakeDirectory(file.PathOnDrive);
                            break;
                        #endregion
                        #region REMOVE DIRECTORY
                        case "RMDIR":
                            UpdateFileLoadingStatus(true, "Removing " + file.PathOnDrive, 0, 0);
                            result = m_fileActions.RemoveDirectory(file.PathOnDrive);
                            break;
                        #endregion
                        #region SEND FILE/DEFAULT
                        default:
                            result = LoadFileToDrive(file);
                            break;
                        #endregion
                    }
                }
            }
            #endregion
            #region MBOOT FILE LOADER
            else if (m_commHandler.UsedCommunication == CommunicationHandler.Communication.Mboot)
            {
                #region TRY MBOOT DO COMMAND
                try
                {
                    // The pre-hook, action and post-hook run in that order. An exception in any
                    // step jumps to the catch, so the post-hook does not run when the action
                    // fails.
                    m_MbootLogic.PreActionHook(file.PreHook, file.PathOnDrive);
                    m_MbootLogic.ExecuteAction(file.Action, file.Content, file.PathOnDrive, file.Key);
                    m_MbootLogic.PostActionHook(file.PostHook, file.PathOnDrive);
                    // In Mboot mode FileStatusMax and FileStatusNow come from the Mboot logic, and
                    // the getter also advances folder progress.
                    UpdateFileLoadingStatus(false, "File loaded.", FileStatusMax, FileStatusNow);

                    result = true;
                }
                catch (Exception e)
                {
                    // Attrib "1" marks a file whose failure may be ignored: the error is logged
                    // and the action counts as successful.
                    if (file.Attrib.Equals("1"))
                    {
                        LogDebugInfo("Ignored failed action. Error: " + e.Message);
                        result = true;
                    }
                    else
                    {
                        // Any other failure propagates out through LoadPackageToDrive and ends the
                        // load.
                        throw e;
                    }
                }
                #endregion

                // The Mboot path returns here, so the Attrib check below applies only to the HMI
                // path.
                return result;
            }
            #endregion

            // On HMI, Attrib "1" turns any result into true, whether the action succeeded or not.
            if (file.Attrib.Equals("1"))
            {
                LogDebugInfo("Ignored failed action " + file.Action.ToUpper() + ".");
                return true;
            }

            return result;
        }
        #endregion

        #region FILE LOADING TO DRIVE
        /// <summary>
        /// Loads a file to drive.
        /// </summary>
        /// <param name="file">file to be loaded.</param>
        /// <returns>true if successfull.</returns>
        private bool LoadFileToDrive(FileHandler.VCXFile file)
        {
            // The handle is filled in by OpenFile. The error is refreshed by OpenFile, WriteFile
            // and DirList and is checked after failures.
            byte handle = 0;
            byte error = 0;
            uint position = 0;
            uint cut_amount = 0;
            // Allows one retry of the same chunk after error 22. It is cleared again after any
            // successful write.
            bool stuckProtection = false;

            string filePath = file.PathOnDrive;
            // The file status max is the file length, and current progress is the byte offset
            // written so far.
            UpdateFileLoadingStatus(true, "Loading file " + filePath + ".", (uint)file.Content.Length, 0);

            LogDebugInfo("Loading file " + filePath + ", size " + file.Content.Length + " bytes.");

            // open file for writing, handle returned in handle variable, error hopefully in error variable
            if (m_EMI.OpenFile(2, filePath, ref handle, ref error))
            {
                // Sends the file in pieces of at most m_maxMessageSize bytes at increasing
                // offsets. For example, a 600-byte file with a 250 cap goes out as 250 bytes at 0,
                // 250 at 250 and 100 at 500.
                while (position < (uint)file.Content.Length)
                {
                    // cut file into smaller pieces
                    if ((uint)file.Content.Length - position > m_maxMessageSize)
                    {
                        cut_amount = m_maxMessageSize;
                    }
                    else
                    {
                        cut_amount = (uint)file.Content.Length - position;
                    }

                    // create array with cut_amount length and copy file to it
                    byte[] copy_file = new byte[cut_amount];
                    Array.Copy(file.Content, position, copy_file, 0, cut_amount);
                    // Each chunk is written at its own offset, so a retried chunk overwrites the
                    // same range.
                    if (!m_EMI.WriteFile((int)handle, cut_amount, position, copy_file, ref error))
                    {
                        // Error 22 is tolerated once. Position is not advanced, so the same chunk
                        // is retried. A second consecutive failure, or any other error code,
                        // closes the handle and fails the file.
                        if (error == 22 && !stuckProtection)
                        {
                            stuckProtection = true;
                        }
                        else
                        {
                            UpdateFileLoadingStatus(false, "Failed to load file " + filePath + ".", (uint)file.Content.Length, position);
                            LogDebugInfo("Failed to load file " + filePath + ".");
                            m_EMI.CloseFile((int)handle);
                            return false;
                        }
                    }
                    else
                    {
                        stuckProtection = false;
                        // Only a successful write advances position. The same chunk size is added
                        // to folder progress, which keeps it in line with the byte total summed in
                        // LoadPackageToDrive.
                        position = position + cut_amount;

                        UpdateFileLoadingStatus(true, "Loading file " + filePath + ".", (uint)file.Content.Length, position);
                        UpdateFolderLoadingStatus(true, FolderLoadStatus, FolderStatusMax, FolderStatusNow + cut_amount);
                    }
                }

                // The file counts as loaded only if the close also succeeds; a failed close falls
                // through to return false.
                if (m_EMI.CloseFile((int)handle))
                {
                    UpdateFileLoadingStatus(false, "File loaded.", FileStatusMax, FileStatusNow);
                    LogDebugInfo("File loaded.");

                    return true;
                }
            }
            else
            {
                // Error 2 on open is handled as a missing path: the missing directories are
                // created and the open is retried once.
                if (error == 2)
                {
                    LogDebugInfo("File or folder not found " + filePath);
                    string dirContent = string.Empty;
                    char[] deLim = { '/' };

                    // Splits on '/' and drops empty parts, then removes the last part as the file
                    // name. For example, "/a/b/f.bin" gives [a, b, f.bin], so the directories are
                    // [a, b].
                    string[] path_array = file.PathOnDrive.Split(deLim, StringSplitOptions.RemoveEmptyEntries);
                    // remove filename from end..
                    string[] dir_path_array = new string[path_array.Length - 1];
                    Array.Copy(path_array, dir_path_array, dir_path_array.Length);

                    // path missing states
                    bool[] path_miss = new bool[dir_path_array.Length];
                    for (int i = 0; i < path_miss.Length; ++i)
                    {
                        path_miss[i] = false;
                    }

                    // find out how many folders we have to create
                    for (int i = dir_path_array.Length; i > 0; --i)
                    {
                        // Walks from the deepest directory upward, listing each one. Every level
                        // that reports error 2 is marked missing, and the first level that lists
                        // without error 2 ends the walk. For [a, b] where /a/ exists: /a/b/ gives
                        // 2 and is marked, then /a/ stops the search.
                        string path = "/";

                        for (int j = 0; j < i; ++j)
                        {
                            path += dir_path_array[j] + "/";
                        }

                        m_EMI.DirList(0, path, ref dirContent, ref error);
                        if (error != 2)
                        {
                            break;
                        }
                        else
                        {
                            path_miss[i - 1] = true;
                        }
                    }

                    // create all folders
                    for (int i = 0; i < dir_path_array.Length; ++i)
                    {
                        // Creates the marked directories from shallowest to deepest, so each
                        // parent exists before its child; for example, /a/ is created before
                        // /a/b/.
                        string path = "/";

                        for (int j = 0; j < i + 1; ++j)
                        {
                            path += dir_path_array[j] + "/";
                        }

                        if (path_miss[i])
                        {
                            // Any failed mkdir aborts the file before a second open is attempted.
                            if (!m_EMI.Mkdir(path))
                            {
                                UpdateFileLoadingStatus(false, "Failed to create folders.", 0, 0);
                                LogDebugInfo("Failed to create folders.");
                                return false;
                            }

                            LogDebugInfo("Created folder " + path);
                        }
                    }

                    // open file
                    if (!m_EMI.OpenFile(2, filePath, ref handle, ref error))
                    {
                        // If the open still fails after the directories are created, the file
                        // fails with no further attempt.
                        return false;
                    }
                    // Same chunking and single-retry logic as the first loop. Position is still 0
                    // here because the first open wrote nothing.
                    while (position < (uint)file.Content.Length)
                    {
                        // cut file into smaller pieces
                        if ((uint)file.Content.Length - position > m_maxMessageSize)
                        {
                            cut_amount = m_maxMessageSize;
                        }
                        else
                        {
                            cut_amount = (uint)file.Content.Length - position;
                        }

                        // create array with cut_amount length and copy file to it
                        byte[] copy_file = new byte[cut_amount];
                        Array.Copy(file.Content, position, copy_file, 0, cut_amount);
                        if (!m_EMI.WriteFile((int)handle, cut_amount, position, copy_file, ref error))
                        {
                            if (error == 22 && !stuckProtection)
                            {
                                stuckProtection = true;
                            }
                            else
                            {
                                UpdateFileLoadingStatus(false, "Failed to load file " + filePath + ".", (uint)file.Content.Length, position);
                                m_EMI.CloseFile((int)handle);
                                return false;
                            }
                        }
                        else
                        {
                            stuckProtection = false;
                            position = position + cut_amount;

                            UpdateFileLoadingStatus(true, "Loading file " + filePath + ".", (uint)file.Content.Length, position);
                            UpdateFolderLoadingStatus(true, FolderLoadStatus, FolderStatusMax, FolderStatusNow + cut_amount);

                        }
                    }

                    // As before, success requires a clean close.
                    if (m_EMI.CloseFile((int)handle))
                    {
                        UpdateFileLoadingStatus(false, "File loaded.", FileStatusMax, FileStatusNow);
                        return true;
                    }
                }
            }

            // Reached when the close fails, or when the open fails with any error other than 2.
            return false;
        }
        #endregion

        #region RULE EXECUTION
        /// <summary>
        /// Executes a rule.
        /// </summary>
        /// <param name="rule"></param>
        /// <returns></returns>
        public bool ExecuteRule(FileHandler.Rule rule)
        {
            // Wraps a single rule in a list so it gets the same optional, OR-group and action
            // handling as a full rule set.
            List<FileHandler.Rule> rules = new List<FileHandler.Rule>();
            rules.Add(rule);

            return ExecuteRules(rules);
        }

        /// <summary>
        /// Executes a set of rules.
        /// </summary>
        /// <param name="rules">List of rules to be executed</param>
        /// <returns></returns>
        public bool ExecuteRules(List<FileHandler.Rule> rules)
        {
            // Consecutive optional rules form an OR group: once one passes, later optional rules
            // are skipped. The next non-optional rule ends the group but is itself skipped, not
            // evaluated. For [A optional, B optional, C required, D required] with A passing: B
            // and C are skipped, and D is evaluated normally.
            bool inOrLoop = false;
            bool cancelled = false;
            foreach (FileHandler.Rule rule in rules)
            {
                if (!cancelled)
                {
                    if (inOrLoop)
                    {
                        if (rule.Optional == false)
                        {
                            inOrLoop = false; // cancel loop...
                        }

                        continue;
                    }

                    // A failing optional rule is simply passed over. A failing non-optional rule
                    // sets cancelled, and its action is handled below in the same iteration.
                    if (!ExecuteRuleWithoutAction(rule))
                    {
                        if (rule.Optional == false)
                        {
                            cancelled = true;
                        }
                        else
                        {
                            continue;
                        }
                    }
                    else
                    {
                        // Only a passing optional rule can start an OR group.
                        if (rule.Optional == true) // only optional rules can cause an OR loop.
                        {
                            inOrLoop = true;
                        }
                    }
                }

                // The action decides the outcome. True clears cancelled and the loop goes on;
                // false stops the whole set. So cancelled never lasts beyond one iteration.
                if (cancelled && !rule.Optional)
                {
                    if (HandleRuleAction(rule))
                    {
                        cancelled = false;
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            // Returns true when every failed non-optional rule's action allowed continuing. An
            // empty list also gives true.
            return true;
        }

        /// <summary>
        /// Handles rule's action if result of rule fails.
        /// </summary>
        /// <param name="rule"> Rule to check against </param>
        /// <returns>true if continuing is allowed</returns>
        private bool HandleRuleAction(FileHandler.Rule rule)
        {
            // Maps rule.Action to the outcome, where true lets ExecuteRules continue. Every
            // message has "#RESULT#" replaced by the rule's ResultValue.
            switch (rule.Action)
            {
                #region PROGRAM / UPDATE
                case -2:
                    // The exception propagates out of ExecuteRules and out of the package load.
                    throw new Exception(rule.Message.Replace("#RESULT#", rule.ResultValue));
                #endregion

                #region SILENT / CONTINUE
                case -1:
                    // Continues silently, with no event recorded.
                    return true;
                #endregion

                #region FORBID
                case 0:
                    DCTUtils.EventReporting.EventStorage.AddEvent(new DCTUtils.EventReporting.DCTEvent(rule.Message.Replace("#RESULT#", rule.ResultValue),
                        DCTUtils.EventReporting.DCTEvent.EventType.Error));
                    // Records an error event and stops the rule set.
                    return false;
                #endregion

                #region WARNING
                case 1:
                    DCTUtils.EventReporting.EventStorage.AddEvent(new DCTUtils.EventReporting.DCTEvent(rule.Message.Replace("#RESULT#", rule.ResultValue),
                        DCTUtils.EventReporting.DCTEvent.EventType.Warning));

                    // ShowDialog blocks until the user answers, so this branch needs a thread that
                    // can show a WPF window.
                    if (m_UIEnabled)
                    {
                        // show warning dialog to user
                        DCTUtils.UIComponents.CustomMessageBox messageBox = new DCTUtils.UIComponents.CustomMessageBox();
                        messageBox.Caption = "Warning!";
                        messageBox.Message = rule.Message.Replace("#RESULT#", rule.ResultValue)
                            + Environment.NewLine + "Continue Loading?";
                        messageBox.MessageBoxButton = MessageBoxButton.YesNo;
                        messageBox.MessageBoxImage = MessageBoxImage.Exclamation;
                        messageBox.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                        messageBox.ShowDialog();

                        // Only Yes continues loading; any other result stops the rule set.
                        if (messageBox.MessageBoxResult == MessageBoxResult.Yes)
                        {
                            return true;
                        }

                        return false;
                    }
                    else
                    {
                        // Without a UI, the warning is logged and loading continues as if Yes had
                        // been chosen.
                        return true; // automatically answer yes.
                    }
                case 2:
                    DCTUtils.EventReporting.EventStorage.AddEvent(new DCTUtils.EventReporting.DCTEvent(rule.Message.Replace("#RESULT#", rule.ResultValue),
                        DCTUtils.EventReporting.DCTEvent.EventType.Warning));
                    // Logs a warning like case 1 but always stops, without asking.
                    return false;

                #endregion

                #region DEBUG
                case 3:
                    DCTUtils.EventReporting.EventStorage.AddEvent(new DCTUtils.EventReporting.DCTEvent(rule.Message.Replace("#RESULT#", rule.ResultValue),
                        DCTUtils.EventReporting.DCTEvent.EventType.Information));
                    // Logs at information level yet still stops the rule set.
                    return false;
                #endregion

                #region DEFAULT
                default:
                    DCTUtils.EventReporting.EventStorage.AddEvent(new DCTUtils.EventReporting.DCTEvent(rule.Message.Replace("#RESULT#", rule.ResultValue),
                        DCTUtils.EventReporting.DCTEvent.EventType.Error));
                    // Any unlisted action value is logged as an error and stops the rule set.
                    return false;
                #endregion
            }
        }

        /// <summary>
        /// Execute rule action.
        /// </summary>
        /// <param name="rule">Rule to check execution from</param>
        /// <returns></returns>
        private bool ExecuteRuleWithoutAction(FileHandler.Rule rule)
        {
            // isString selects string comparison in HandleRuleResult, and handleSuccess false
            // skips the min/max check entirely.
            bool isString = false;
            int count = 0;
            bool handleSuccess = true;

            #region COMMON RULE COMMANDS
            // These two symbols are evaluated on either channel; all other symbols depend on the
            // active communication type.
            if (rule.Symbol.ToLower().Equals("debug") || rule.Symbol.ToLower().Equals("loaderver"))
            {
                switch (rule.Symbol.ToLower())
                {
                    case "debug":
                        switch (rule.Value.ToLower())
                        {
                            // A value of "n/a" marks the rule as failed. Any other value passes,
                            // with the lowercase value as the result text for the range check.
                            case "n/a":
                                rule.Result = false;
                                break;
                            default:
                                rule.Result = true;
                                rule.ResultValue = rule.Value.ToLower();
                                break;
                        }
                        break;
                    case "loaderver":
                        // The result is true when SUTSettings.IsNewerVersion returns false for the
                        // value. The range check is skipped, so only Inverse can change this
                        // result afterwards.
                        rule.Result = !SUTSettings.IsNewerVersion(rule.Value);
                        handleSuccess = false;
                        break;
                    default:
                        break;
                }
            }
            #endregion

            #region COMMUNICATION TYPE SPESIFIC RULE COMMANDS
            else if (m_commHandler.UsedCommunication == CommunicationHandler.Communication.HMI)
            {
                // HMI symbols are matched case-insensitively, and an unknown symbol throws instead
                // of failing the rule.
                switch (rule.Symbol.ToLower())
                {
                    #region GET ROW COUNT
                    case "getrowcount":
                        // The row count is stored as text, so it is compared numerically against
                        // min/max.
                        rule.Result = Rule_GetRowCount(rule, ref count);
                        rule.ResultValue = count.ToString();
                        break;
                    #endregion
                    #region GET VALUE
                    case "getvalue":
                        // Writes straight into ResultValue and sets isString when the device
                        // reports a STRING variable.
                        rule.Result = Rule_GetValue(rule, ref rule.ResultValue, ref isString);
                        break;
                    #endregion
                    #region GET MCODE
                    case "getmcode":
                        // Queries the device identification over the HMI link. The identification
                        // code is compared as text because isString is set.
                        DeviceScan.IdentificationChecker mCodeChecker = new DeviceScan.IdentificationChecker(m_commHandler.GetHMICommunication());
                        DeviceScan.IdentificationStructure mCodeId = new DeviceScan.IdentificationStructure();
                        if (mCodeChecker.CheckIdentification(out mCodeId))
                        {
                            rule.ResultValue = mCodeChecker.GetAsString(mCodeId.WelvoviaCode);
                            isString = true;
                            rule.Result = true;
                        }
                        else
                        {
                            rule.Result = false;
                        }
                        break;
                    #endregion
                    #region GET DEVICE TYPE
                    case "getdevicetype":
                        DeviceScan.IdentificationChecker dtCodeChecker = new DeviceScan.IdentificationChecker(m_commHandler.GetHMICommunication());
                        DeviceScan.IdentificationStructure dtId = new DeviceScan.IdentificationStructure();
                        if (dtCodeChecker.CheckIdentification(out dtId))
                        {
                            // The device type is converted with ToString and compared numerically.
                            rule.ResultValue = dtId.DeviceType.ToString();
                            isString = false;
                            rule.Result = true;
                        }
                        else
                        {
                            rule.Result = false;
                        }
                        break;
                    #endregion
                    #region DEFAULT
                    default:
                        throw new Exception("HMI rule " + rule.Symbol + " not found.");
                    #endregion
                }

                if (!rule.Result)
                {
                    // A failed query leaves "null" as the result text, which is what the log and
                    // any #RESULT# message show.
                    rule.ResultValue = "null";
                }
            }
            else if (m_commHandler.UsedCommunication == CommunicationHandler.Communication.Mboot)
            {
                try
                {
                    // On Mboot the rule symbol is passed as the action name and the rule value as
                    // the path argument. The text of the returned object becomes the result, and
                    // any exception marks the rule as failed.
                    object obj = m_MbootLogic.ExecuteAction(rule.Symbol, null, rule.Value, "");
                    if (obj != null)
                    {
                        rule.ResultValue = obj.ToString();
                    }
                    else
                    {
                        rule.ResultValue = "null";
                    }
                    rule.Result = true;
                }
                catch (Exception e)
                {
                    LogDebugInfo("Mboot rule execution failed. " + e.Message);
                    rule.Result = false;
                }
            }
            #endregion

            // Logged before the range check, so the logged result is whether the query succeeded,
            // not whether the rule finally passed.
            LogDebugInfo(string.Format("Executed rule ID: {0}, name: {1}, value: {2}, result: {3}, inverse: {4}, result value: {5}",
                rule.Number, rule.Symbol, rule.Value, rule.Result, rule.Inverse, rule.ResultValue));

            // check wether our rule can be handled as result true. 
            if (handleSuccess)
            {
                // Replaces the raw query success with the min/max verdict.
                rule.Result = HandleRuleResult(rule, isString);
            }

            // Inverse is applied last, after the range check, and also to loaderver results.
            if (rule.Inverse == true)
            {
                rule.Result = !rule.Result;
            }

            return rule.Result;
        }


        /// <summary>
        /// Checks rule result against min-max values.
        /// </summary>
        /// <param name="text">Text to check for rule N/A and other stuffs.</param>
        /// <returns></returns>
        public bool HandleRuleResult(FileHandler.Rule rule, bool isString)
        {
            // if false, check if rule min-max is not N/A and return true if it is.
            if (!rule.Result)
            {
                // A failed query still passes when Min or Max contains "n/a" in any case.
                if (rule.Max.ToLower().Contains("n/a") || rule.Min.ToLower().Contains("n/a"))
                {
                    rule.Result = true;
                    return true;
                }
            }

            // don't move on if result is false, pointless..
            if (!rule.Result)
            {
                // A failed query with real bounds fails without any comparison.
                return false;
            }

            // The bounds are stripped of "n/a" and its separator, so an "N/A" bound becomes empty
            // and counts as unbounded below.
            string minValue = RemoveNA(rule.Min);
            string maxValue = RemoveNA(rule.Max);

            double resultValue = 0.0;
            // A numeric comparison is used only when the value is not flagged as a string and
            // parses as a double under the current culture. Otherwise the string branch below is
            // used.
            if (!isString && double.TryParse(rule.ResultValue, out resultValue))
            {
                if (minValue.Equals("") && maxValue.Equals(""))
                {
                    // A successful numeric query with no bound on either side fails; for example,
                    // Min "N/A" and Max "N/A" end up here.
                    rule.Result = false;
                }
                else if (minValue.Equals(""))
                {
                    double max = 0.0;
                    if (!double.TryParse(maxValue, out max))
                    {
                        throw new InvalidCastException("Failed to convert rule max to numerical value.");
                    }
                    // Upper bound only, inclusive. For example, result 12 with Max "15" passes.
                    if (resultValue <= max)
                    {
                        rule.Result = true;
                    }
                    else
                    {
                        rule.Result = false;
                    }
                }
                else if (maxValue.Equals(""))
                {
                    double min = 0.0;
                    if (!double.TryParse(minValue, out min))
                    {
                        throw new InvalidCastException("Failed to convert rule min to numerical value.");
                    }
                    // Lower bound only, inclusive. For example, result 3 with Min "5" fails.
                    if (resultValue >= min)
                    {
                        rule.Result = true;
                    }
                    else
                    {
                        rule.Result = false;
                    }
                }
                else
                {
                    double max = 0.0;
                    if (!double.TryParse(maxValue, out max))
                    {
                        throw new InvalidCastException("Failed to convert rule max to numerical value.");
                    }

                    double min = 0.0;
                    if (!double.TryParse(minValue, out min))
                    {
                        throw new InvalidCastException("Failed to convert rule min to numerical value.");
                    }

                    // Both bounds are inclusive. With min 10 and max 20, the value 20 passes and
                    // 20.5 fails.
                    if (resultValue >= min && resultValue <= max)
                    {
                        rule.Result = true;
                    }
                    else
                    {
                        rule.Result = false;
                    }
                }
            }
            else // string comparison
            {
                // An exact, case-sensitive match against either stripped bound. For example, a
                // debug rule's lowercase value must equal Min or Max in that exact form.
                if (rule.ResultValue.Equals(minValue) || rule.ResultValue.Equals(maxValue))
                {
                    rule.Result = true;
                }
                else
                {
                    rule.Result = false;
                }
            }

            return rule.Result;
        }

        /// <summary>
        /// Removes N/A from string
        /// </summary>
        /// <param name="text">text to be edited.</param>
        /// <returns></returns>
        private string RemoveNA(string text)
        {
            // Removes the first "n/a" in any case, and in doing so lowercases the whole text. A
            // plain "N/A" becomes empty.
            if (text.ToLower().Contains("n/a"))
            {
                text = text.ToLower().Remove(text.ToLower().IndexOf("n/a"), 3);
            }

            if (text.Contains(", "))
            {
                // ", " is checked before "," so that the space after the comma is removed too. For
                // example, "N/A, 40" becomes ", 40" and then "40".
                text = text.Remove(text.IndexOf(", "), 2); // there can be : "N/A, 40" --> "40"
            }

            if (text.Contains(","))
            {
                text = text.Remove(text.IndexOf(","), 1); // there can be : "N/A,40" --> "40"
            }

            return text;
        }
        #endregion

        #region RULE COMMANDS
        /// <summary>
        /// Tries to get row count of given value
        /// </summary>
        /// <param name="rule">Rule used to get rowcount</param>
        /// <param name="value">row count assigned to value.</param>
        /// <returns>true if successful</returns>
        private bool Rule_GetRowCount(FileHandler.Rule rule, ref int value)
        {
            // The value must hold at least two colon-separated integers, for example "3:7".
            // Convert.ToInt32 throws on non-numeric parts.
            string[] valueToCheck = rule.Value.Split(':');

            return m_EMI.GetRowCount(0, Convert.ToInt32(valueToCheck[0]), Convert.ToInt32(valueToCheck[1]), ref value);
        }

        /// <summary>
        /// Gets value from drive
        /// </summary>
        /// <param name="rule">Rule used to get value</param>
        /// <param name="value">returned value</param>
        /// <param name="isString">load value from string</param>
        /// <returns>true if successful</returns>
        private bool Rule_GetValue(FileHandler.Rule rule, ref string value, ref bool isString)
        {
            // The value must hold three colon-separated integers, which build the single variable
            // request.
            string[] valueToGet = rule.Value.Split(':');

            List<CommUtils.clsMtr> readDataList = new List<CommUtils.clsMtr>();
            List<CommUtils.IECDataTypes> readDataTypeList = new List<CommUtils.IECDataTypes>();
            List<byte[]> readVariableList = new List<byte[]>();

            readDataList.Add(new CommUtils.clsMtr(Convert.ToInt32(valueToGet[0]), Convert.ToInt32(valueToGet[1]), Convert.ToInt32(valueToGet[2])));

            // Only the first returned variable and its type are used.
            if (m_EMI.GetVariables(readDataList, out readDataTypeList, out readVariableList))
            {
                // The converter writes into value, which is the rule's ResultValue passed by
                // reference from ExecuteRuleWithoutAction.
                if (m_typeConverter.ConvertToType(readVariableList[0], (int)readDataTypeList[0], ref value))
                {
                    if (readDataTypeList[0] == CommUtils.IECDataTypes.STRING)
                    {
                        isString = true;
                    }

                    return true;
                }
            }

            return false;
        }
        #endregion

        #region HANDLERS
        /// <summary>
        /// Handles error messages from EMI.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="message"></param>
        /// <param name="type"></param>
        private void m_EMI_ErrorReceivedEvent(object sender, string message, EMI.ExternalMessageInterface.EMIErrorType type)
        {
            // Only in debug mode, and critical, warning and information messages are all stored at
            // information level.
            if (m_debug)
            {
                switch (type)
                {
                    case EMI.ExternalMessageInterface.EMIErrorType.Critical:
                        DCTUtils.EventReporting.EventStorage.AddEvent(new DCTUtils.EventReporting.DCTEvent(message, DCTUtils.EventReporting.DCTEvent.EventType.Information));
                        break;
                    case EMI.ExternalMessageInterface.EMIErrorType.Warning:
                        DCTUtils.EventReporting.EventStorage.AddEvent(new DCTUtils.EventReporting.DCTEvent(message, DCTUtils.EventReporting.DCTEvent.EventType.Information));
                        break;
                    case EMI.ExternalMessageInterface.EMIErrorType.Information:
                        DCTUtils.EventReporting.EventStorage.AddEvent(new DCTUtils.EventReporting.DCTEvent(message, DCTUtils.EventReporting.DCTEvent.EventType.Information));
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Handles debug info and errors from file actions.
        /// </summary>
        /// <param name="sender"> Sender object</param>
        /// <param name="debugInfo"> debug message as text</param>
        private void m_fileActions_DebugInfoEvent(object sender, string debugInfo)
        {
            // Forwards file-action debug text through the same debug gate.
            this.LogDebugInfo(debugInfo);
        }
        #endregion

        #region PROPERTIES
        public bool FolderLoading { get { return m_folder_loading; } }
        public string FolderLoadStatus { get { return m_folder_loadStatus; } }
        public uint FolderStatusMax { get { return m_folder_statusMax; } }
        public uint FolderStatusNow { get { return m_folder_statusNow; } }
        public bool FileLoading
        {
            get
            {
                // In Mboot mode the file status properties report the Mboot logic's own progress
                // instead of the local fields.
                if (m_commHandler.UsedCommunication == CommunicationHandler.Communication.Mboot)
                {
                    return m_MbootLogic.FileLoading;
                }
                return m_file_loading;
            }
        }
        public string FileLoadStatus
        {
            get
            {
                if (m_commHandler.UsedCommunication == CommunicationHandler.Communication.Mboot)
                {
                    return m_MbootLogic.FileLoadStatus;
                }
                return m_file_loadStatus;
            }
        }
        public uint FileStatusMax
        {
            get
            {
                if (m_commHandler.UsedCommunication == CommunicationHandler.Communication.Mboot)
                {
                    return m_MbootLogic.FileStatusMax;
                }
                return m_file_statusMax;
            }
        }
        public uint FileStatusNow
        {
            get
            {
                if (m_commHandler.UsedCommunication == CommunicationHandler.Communication.Mboot)
                {
                    // update folder status
                    if (FolderStatusMax != 0 && FolderLoading)
                    {
                        if (m_MbootLogic.FileStatusNow < m_last_file_status)
                        {
                            m_last_file_status = 0;
                        }
                        uint newFolderStatusNow = FolderStatusNow;
                        newFolderStatusNow += m_MbootLogic.FileStatusNow - m_last_file_status;
                        UpdateFolderLoadingStatus(true, FolderLoadStatus, FolderStatusMax, newFolderStatusNow);

                        m_last_file_status = m_MbootLogic.FileStatusNow;
                    }
                    // Returns the Mboot progress itself; the folder update above happens only
                    // while folder loading is active with a non-zero max.
                    return m_MbootLogic.FileStatusNow;
                }
                return m_file_statusNow;
            }
        }
        #endregion
    }
}
