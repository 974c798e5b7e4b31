/*
 * Drives a device bootloader through the Mboot command set. ExecuteAction and PreActionHook take a
 * case-insensitive action name and a path of the form "area:destination", and turn them into
 * file-system commands, flash erase, boot-info queries, property reads and XML batch runs. Most
 * operations build a script command frame from m_Mboot, fill in its parameters and send it through
 * the base class. A null reply counts as a timeout, and any reply name other than the expected one
 * counts as failure. Directory listings are read one entry at a time until the listing call
 * throws, and that exception marks the end of the list for the existence check and for folder
 * clearing.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Threading;
using System.Text;
using Mboot;
using DPC;

namespace MbootLogic
{
    /// <summary>
    /// Implements ISUTMbootLogic on top of AbstractMbootLogic, relying on the base class's Send
    /// overloads, Read, GetMemory, level state and loading-status fields.
    /// </summary>
    public class SUTMbootLogic : AbstractMbootLogic, ISUTMbootLogic
    {
        /// <summary>
        /// Inactivity timeout restored on each level after an erase with a custom timeout; it is
        /// sent unscaled, while the custom timeout is sent as seconds times 1000, so 10000 matches
        /// 10 seconds on that scale.
        /// </summary>
        int m_defaultInactivityTimeout = 10000;

        /// <summary>
        /// SUT Mboot Logic constructor
        /// </summary>
        /// <param name="instance">mboot</param>
        public SUTMbootLogic(MbootMain instance)
            : base(instance) { }

        /// <summary>
        /// Send File
        /// </summary>
        /// <param name="file">file</param>
        /// <param name="path">path</param>
        /// <param name="key">key</param>
        public void SendFile(byte[] file, string path, string key)
        {
            // Calls the base Send_File directly, so unlike the sendfile action it does not create
            // missing folders and retry.
            Send_File(file, path, key);
        }

        /// <summary>
        /// Pre action hook
        /// </summary>
        /// <param name="hookName">hook name</param>
        /// <param name="path">path</param>
        public void PreActionHook(string hookName, string path)
        {
            // Hook names are matched case-insensitively; a name that neither equals nor contains
            // eraseflash falls through and does nothing.
            switch (hookName.ToLower())
            {
                case "eraseflash":
                    Action_EraseFlash(path);
                    LogDebugInfo("Erasing flash with default timeout.");
                    break;

                default:
                    // A name such as "EraseFlash(60)" reaches this branch; the text between the
                    // first '(' and the first ')' is the timeout in seconds, here 60.
                    if (hookName.ToLower().Contains("eraseflash"))
                    {
                        uint timeout = 0;

                        // Parse timeout.
                        try
                        {
                            int brakeStart = hookName.IndexOf('(');
                            int brakeEnd = hookName.IndexOf(')');
                            timeout = Convert.ToUInt32(hookName.Substring(brakeStart + 1, brakeEnd - brakeStart - 1));
                        }
                        catch (Exception ex)
                        {
                            // Any parse failure, such as missing parentheses or non-numeric text,
                            // is rethrown keeping only the original message.
                            throw new Exception("Failed to parse PreactionHook name. " + ex.Message);
                        }

                        LogDebugInfo("Erasing flash with " + timeout + "s timeout.");

                        // Call eraseflash.
                        Action_EraseFlash(path, timeout);

                        break;

                    }
                    break;
            }

        }

        /// <summary>
        /// Get device property as string.
        /// </summary>
        /// <param name="property">property</param>
        /// <returns></returns>
        public string GetDevicePropertyAsString(int property)
        {
            return "";
        }

        /// <summary>
        /// Get device property as integer.
        /// </summary>
        /// <param name="property">property</param>
        /// <returns></returns>
        public int GetDevicePropertyAsInteger(int property)
        {
            return 0;
        }

        /// <summary>
        /// Post action hook
        /// </summary>
        /// <param name="hookName">hook name</param>
        /// <param name="path">path</param>
        public void PostActionHook(string hookName, string path)
        {

        }

        /// <summary>
        /// Action Hooks
        /// </summary>
        /// <param name="action">action</param>
        /// <param name="file">file</param>
        /// <param name="path">path</param>
        /// <param name="key">key</param>
        /// <returns></returns>
        #region Action Hooks
        public object ExecuteAction(string action, byte[] file, string path, string key)
        {
            try
            {
                // An empty action skips the status update and log line but still reaches the
                // switch, where it falls to the default branch and is handled as a file send.
                if (action!= "")
                {
                    UpdateFileLoadingStatus(true, "Executing action " + action + ".", 0, 0);
                    LogDebugInfo("Executing action " + action + ".");
                }

                // Exact names are handled by the cases; names carrying an argument in parentheses
                // match only in the default branch, checked in the order getproperty, eraseflash,
                // setbaudratechangedelay. Cases that return give the caller a value; all others
                // end with null.
                switch (action.ToLower())
                {
                    case "readvariable":
                        {
                           // Here the path is a variable name, not an area:destination path.
                           return Action_ReadVariableFromMemory(path);
                        }

                    case "eraseflash":
                        {
                            LogDebugInfo("Erasing flash with default timeout.");
                            Action_EraseFlash(path);
                            break;
                        }

                    case "sendfile":
                        {
                            Action_SendFile(file, path, key);
                            break;
                        }

                    case "getbootid":
                        {
                            return Action_GetBootID();
                        }

                    case "getbootversion":
                        {
                            return Action_GetBootVersion();
                        }

                    case "format":
                        {
                            Action_FileCommandFormat(path);
                            break;
                        }

                    case "del":
                        {
                            Action_Del(path);
                            break;
                        }

                    case "deltree":
                        {
                            Action_DelTree(path);
                            break;
                        }

                    case "rmdir":
                        {
                            Action_FileCommandRMDir(path);
                            break;
                        }

                    case "mkdir":
                        {
                            Action_FileCommandMKDir(path);
                            break;
                        }

                    case "dir":
                        {
                            // For dir the key carries the zero-based entry index as decimal text,
                            // e.g. "3" returns the fourth listing entry.
                            uint entry = Convert.ToUInt32(key);
                            return Action_FileCommandDir(path, entry);
                        }

                   case "diskinfo":
                       {
                           return Action_FileCommandDiskInfo(path);
                       }

                   case "getdiskblock":
                       {
                           return Action_GetDiskBlock(path);
                       }

                   case "getdiskfree":
                       {
                           return Action_GetDiskFree(path);
                       }

                   case "getdisktotal":
                       {
                           return Action_GetDiskTotal(path);
                       }

                   case "getdiskused":
                       {
                           return Action_GetDiskUsed(path);
                       }

                   case "exist":
                       {
                           return Action_Exist( path);
                       }

                    case "reset":
                        {
                           // The path is handed to the Mboot instance as it is, without parsing.
                           m_Mboot.SendReset(path);
                           break;
                        }

                   case "generateuniquekey":
                       {
                           Action_GenerateUniqueKey();
                           break;
                       }

                    case "getproperty":
                        {
                            return Action_GetProperty(path);
                        }

                    case "executexml":
                        {
                            try
                            {
                                // Only the memory area before the colon is used, to choose the
                                // memory the DPC batch runs against.
                                string memoryArea = string.Empty;
                                string destination = string.Empty;
                                ParsePath(path, out memoryArea, out destination);

                                LogDebugInfo("ExecuteXml, memory area: " + memoryArea);

                                // GetTempFileName creates an empty file, so opening it in Append
                                // mode writes the payload from the start.
                                string filePath = Path.GetTempFileName();
                                LogDebugInfo("Writing tempfile " + filePath);



                                FileStream tempFile = new FileStream(filePath, FileMode.Append, FileAccess.Write);
                                try
                                {
                                    foreach (byte bt in file)
                                    {
                                        tempFile.WriteByte(bt);
                                    }
                                }
                                finally
                                {
                                    tempFile.Close();
                                }

                                try
                                {
                                    // memoryArea must parse as a byte (0 to 255), otherwise
                                    // Convert throws and the catch below reports it.
                                    DPCMain dpc = new DPCMain(GetMemory(Convert.ToByte(memoryArea)));
                                    dpc.DPCInfoEvent += new DPCDebugInfoEventDelegate(DPC_DPCInfoEvent);

                                    // A false result from the batch becomes an exception; the
                                    // finally block deletes the temp file whether the batch
                                    // succeeds or not.
                                    if (!dpc.ExecuteBatch(filePath))
                                    {
                                        throw new Exception("Batch execution failed.");
                                    }
                                }
                                finally
                                {
                                    File.Delete(filePath);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Every failure in this case, including parse and IO errors, gets
                                // this prefix, and the outer catch adds its own prefix on top.
                                throw new Exception("Failed to execute xml. " + ex.Message);
                            }
                            break;
                        }

                    default:
                        {
                            if (action.ToLower().Contains("getproperty"))
                            {
                                // E.g. "GetProperty(2:4/1[0])" yields the property path
                                // "2:4/1[0]"; the path argument is not used in this branch.
                                int brakeStart = action.IndexOf('(');
                                int brakeEnd = action.IndexOf(')');
                                string propertyPath = action.Substring(brakeStart + 1, brakeEnd - brakeStart - 1);

                                return Action_GetProperty(propertyPath);
                            }

                            else if (action.ToLower().Contains("eraseflash"))
                            {
                                uint timeout = 0;

                                // Parse timeout.
                                try
                                {
                                    int brakeStart = action.IndexOf('(');
                                    int brakeEnd = action.IndexOf(')');
                                    // E.g. "EraseFlash(120)" gives a 120-second erase timeout.
                                    timeout = Convert.ToUInt32(action.Substring(brakeStart + 1, brakeEnd - brakeStart - 1));
                                }
                                catch (Exception ex)
                                {
                                    throw new Exception("Failed to parse Action name. " + ex.Message);
                                }

                                LogDebugInfo("Erasing flash with " + timeout + "s timeout.");

                                // Call eraseflash.
                                Action_EraseFlash(path, timeout);

                                break;

                            }

                            else if (action.ToLower().Contains("setbaudratechangedelay"))
                            {
                                try
                                {
                                    int brakeStart = action.IndexOf('(');
                                    int brakeEnd = action.IndexOf(')');
                                    // E.g. "SetBaudRateChangeDelay(500)" sets the base-class delay
                                    // to 500, which the log reports as milliseconds.
                                    m_baudrateChangeWaitTime = Convert.ToUInt32(action.Substring(brakeStart + 1, brakeEnd - brakeStart - 1));

                                    LogDebugInfo("Changing baud rate change delay to " + m_baudrateChangeWaitTime + "ms.");
                                    break;
                                }

                                catch (Exception ex)
                                {
                                    throw new Exception("Failed to parse baud rate change delay. " + ex.Message);
                                }
                            }

                            else
                            {
                                // Any other name, including an empty one, is handled as a file
                                // send that creates missing folders on failure.
                                Action_SendFile(file, path, key);
                                break;
                            }
                        }
                }

                return null;
            }
            catch (System.Exception ex)
            {
                // The failure is reported through the loading status before being rethrown with a
                // prefix, so the caller sees both the status and the wrapped message.
                UpdateFileLoadingStatus(false, "Executing action " + action + " failed.", 1, 0);
                throw new Exception("ExecuteAction failed. " + ex.Message);
            }
        }

        /// <summary>
        /// Reads a two-byte value from memory area 0xFF at a fixed address chosen by the variable
        /// name; unknown names throw.
        /// </summary>
        private object Action_ReadVariableFromMemory(string path)
        {
            uint count = 2;
            byte[] data = new byte[count];

            switch (path.ToLower())
            {
                case "mrcurrent":
                    Read(0xFF, 0x1FFC, count, out data);
                    break;

                case "mrvoltage":
                    Read(0xFF, 0x1FFE, count, out data);
                    break;
                    
                default:
                    throw new ArgumentException("Invalid variable " + path + ".");
            }

            // Bytes are combined low byte first: data {0x34, 0x12} gives 0x1234 (4660), returned
            // boxed as a ushort.
            return (ushort)((data[1] << 8) + data[0]);
        }

        private object Action_GetProperty(string path)
        {
            string memoryArea = string.Empty;
            string destination = string.Empty;
            int propertyInstanceId = 0;

            // An optional [n] suffix picks which data entry to return; e.g. "3:1/2/5[1]" gives
            // instance 1 and leaves "3:1/2/5" for parsing. Without a suffix entry 0 is returned.
            if (path.Contains("["))
            {
                int brakeStart = path.IndexOf('[');
                int brakeEnd = path.IndexOf(']');

                propertyInstanceId = Convert.ToInt32(path.Substring(brakeStart + 1, brakeEnd - brakeStart - 1));

                path = path.Substring(0, brakeStart);
            }

            ParsePath(path, out memoryArea, out destination);
            LogDebugInfo("GetProperty, memory area " + memoryArea + ", path " + destination + ".");


            ushort[] propertyId = null;
            string[] subIDs = null;


            // The destination is split on '/' with empty parts dropped, so "1/2/5" and "/1/2/5/"
            // both give the id path {1, 2, 5}; each part must fit a ushort (0 to 65535).
            subIDs = destination.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            propertyId = new ushort[subIDs.Length];

            for (int i = 0; i < subIDs.Length; i++)
            {
                if (!ushort.TryParse(subIDs[i], out propertyId[i]))
                {
                    throw new Exception("Failed to parse GetProperty command PropertyId path.");
                }
            }

            // Init dpc connector.
            DPCConnector connector = new DPCConnector(GetMemory(Convert.ToByte(memoryArea)));
            // Connector debug output is forwarded to this logic's debug log.
            connector.DPCConnectorInfoEvent += new DPCConnectorDebugInfoEventDelegate(DPCConn_DPCConnectorInfoEvent);

            Property prop = connector.GetProperty(propertyId);

            if (prop!= null)
            {
                LogDebugInfo("Found property, datatype " + prop.Type + ", length " + prop.XMLLength + ".");

                foreach (string data in prop.DataList)
                {
                    LogDebugInfo("Property data: " + data);
                }
            }

            // Count >= id + 1 is the bounds check for DataList[id]; a null property and an index
            // that is too large both end in the same exception.
            if (prop != null && prop.DataList.Count >= propertyInstanceId + 1)
            {
                return prop.DataList[propertyInstanceId];
            }
            else
            {
                throw new Exception("Data number " + propertyInstanceId + " not found from property " + path);
            }
        }

        /// <summary>
        /// Writes 16 fresh random bytes to memory area 254 as a single data frame; the bytes are
        /// neither returned nor logged.
        /// </summary>
        private void Action_GenerateUniqueKey()
        {
            ScriptCommandFrame commandFrame = null;
            ScriptCommandFrame response = null;
            DataFrame dataFrame = null;

            string memoryArea = "254";
            LogDebugInfo("GenerateUniqueKey, memory area: " + memoryArea);

            byte[] buffer = new byte[16];
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(buffer);
            }

            // m_memoryArea is set to -1 before the area is switched by an explicit command, so the
            // base-class value no longer names the area selected here.
            m_memoryArea = -1;
            commandFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_SET_MEMORY_AREA");
            commandFrame.EditParameter("Memory area", memoryArea);
            response = Send(commandFrame);

            if (response == null)
            {
                throw new Exception("Timeout while while setting memory area.");
            }

            if (!response.Name.Equals("BL_RESPONSE_OK"))
            {
                throw new Exception("Failed to set memory area.");
            }

            // The block number is reset before the data frame is sent; that frame must then be
            // acknowledged with BL_RESPONSE_BLOCK_OK rather than BL_RESPONSE_OK.
            commandFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_RESET_BLOCK_NUMBER");
            response = Send(commandFrame);

            if (response == null)
            {
                throw new Exception("Timeout while resetting block number.");
            }

            if (!response.Name.Equals("BL_RESPONSE_OK"))
            {
                throw new Exception("Failed to reset block number.");
            }

            dataFrame = new DataFrame(0x00, 0x0000, buffer, false);
            response = Send(dataFrame);

            if (response == null)
            {
                throw new Exception("Timeout while sending TransportFrame.");
            }

            if (!response.Name.Equals("BL_RESPONSE_BLOCK_OK"))
            {
                throw new Exception("Failed to send data frame.");
            }
        }

        /// <summary>
        /// Timeout 0 selects the plain erase path, which uses the device's default timeout.
        /// </summary>
        private void Action_EraseFlash(string path)
        {
            Action_EraseFlash(path, 0);
        }

        /// <summary>
        /// Selects the memory area first. With a nonzero timeout in seconds, each level from 0 up
        /// to m_currentLevel - 1 gets an inactivity timeout of timeout * 1000 before the erase. The
        /// finally block then restores m_defaultInactivityTimeout on those levels, whether or not
        /// the erase succeeded.
        /// </summary>
        private void Action_EraseFlash(string path, uint timeout)
        {
            ScriptCommandFrame commandFrame = null;
            ScriptCommandFrame response = null;

            string memoryArea = string.Empty;
            string destination = string.Empty;
            ParsePath(path, out memoryArea, out destination);
            LogDebugInfo("Eraseflash hook, memory area: " + memoryArea);

            m_memoryArea = -1;
            commandFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_SET_MEMORY_AREA");
            commandFrame.EditParameter("Memory area", memoryArea);
            response = Send(commandFrame);

            if (response == null)
            {
                throw new Exception("Timeout while waiting response to the command BL_COMMAND_SET_MEMORY_AREA.");
            }

            if (!response.Name.Equals("BL_RESPONSE_OK"))
            {
                throw new Exception("Invalid response to the command BL_COMMAND_SET_MEMORY_AREA.");
            }

            try
            {
                // Erase with default timeout.
                if (timeout == 0)
                {
                    commandFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_ERASE");
                    response = Send(commandFrame);

                    if (response == null)
                    {
                        throw new Exception("Timeout while waiting response to the command BL_COMMAND_ERASE.");
                    }

                    if (!response.Name.Equals("BL_RESPONSE_OK"))
                    {
                        throw new Exception("Invalid response to the command BL_COMMAND_ERASE.");
                    }
                }
                else
                {
                    // E.g. timeout 30 sends "30000" to each level below m_currentLevel; an error
                    // reply with code 52 stops the loop, so the remaining levels are not set.
                    for (byte level = 0; level < m_currentLevel; level++)
                    {
                        commandFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_SET_INACTIVITY_TIMEOUT");
                        commandFrame.EditParameter("Timeout", (timeout * 1000).ToString());
                        response = Send(commandFrame, level);

                        if (response == null)
                        {
                            throw new Exception("Timeout while waiting response to the command BL_COMMAND_SET_INACTIVITY_TIMEOUT.");
                        }

                        if (response.Name.Equals("BL_RESPONSE_ERROR"))
                        {
                            if (response.GetParameterAsString("Error code") == "52") // Boot not implementing inactivity timeout.
                            {
                                LogDebugInfo("Inactivity timeout not implemented.");
                                break;
                            }
                            throw new Exception("Invalid response to the command BL_COMMAND_SET_INACTIVITY_TIMEOUT.");
                        }
                    }

                    commandFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_ERASE");
                    // The erase is sent with a response wait of timeout * 1000 and a progress
                    // text, so the host waits as long as the device was told to stay active.
                    response = Send(commandFrame, timeout * 1000, "Erasing flash, memory area: " + memoryArea);

                    if (response == null)
                    {
                        throw new Exception("Timeout while waiting response to the command BL_COMMAND_ERASE.");
                    }

                    if (!response.Name.Equals("BL_RESPONSE_OK"))
                    {
                        throw new Exception("Invalid response to the command BL_COMMAND_ERASE.");
                    }
                }
            }
            finally
            {
                // Restoring happens only when the timeout was raised above, which keeps the
                // default-timeout path to a single erase command.
                if (timeout != 0)
                {
                    for (byte level = 0; level < m_currentLevel; level++)
                    {
                        commandFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_SET_INACTIVITY_TIMEOUT");
                        commandFrame.EditParameter("Timeout", m_defaultInactivityTimeout.ToString());
                        response = Send(commandFrame, level);

                        if (response == null)
                        {
                            throw new Exception("Timeout while waiting response to the command BL_COMMAND_SET_INACTIVITY_TIMEOUT.");
                        }

                        if (response.Name.Equals("BL_RESPONSE_ERROR"))
                        {
                            if (response.GetParameterAsString("Error code") == "52") // Boot not implementing inactivity timeout.
                            {
                                LogDebugInfo("Inactivity timeout not implemented.");
                                break;
                            }
                            throw new Exception("Invalid response to the command BL_COMMAND_SET_INACTIVITY_TIMEOUT.");
                        }
                    }
                }
            }
        }

        private void Action_Del(string path)
        {
            LogDebugInfo("Deleting file " + path + ".");
            if (path.Contains("*"))
            {
                if (!ClearFolder(path.Remove(path.LastIndexOf("*")), true))
                {
                    throw new Exception("Failed to delete files " + path + ".");
                }
            }
            else
            {
                Action_FileCommandDelete(path);
            }
        }

        /// <summary>
        /// Deletes the folder's contents recursively and then the folder itself; a false from
        /// ClearFolder means some delete or rmdir failed.
        /// </summary>
        private void Action_DelTree(string path)
        {
            if (!ClearFolder(path, false))
            {
                throw new Exception("Failed to delete folder " + path + ".");
            }                   
        }

        /// <summary>
        /// Tries the send once. If it throws and the path names a folder, the missing parent
        /// folders are created and the send is retried once; a second failure propagates.
        /// </summary>
        private void Action_SendFile(byte[] file, string path, string key)
        {
            string folderPath = string.Empty;
            int start = path.IndexOf(":");

            if (start == -1)
            {
                throw new Exception("Invalid path syntax. Failed to parse memory area.");
            }

            if (!path.EndsWith(":"))
            {
                // Everything after the first ':' is the on-device path, e.g. "3:/a/b/f.bin" gives
                // "/a/b/f.bin".
                folderPath = path.Substring(start + 1);
            }

            try
            {
                Send_File(file, path, key);
            }
            catch (Exception ex)
            {
                LogDebugInfo(ex.Message);
                if (folderPath != "")
                {
                    string destination;
                    string[] directories = folderPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
                    // The last element is the file name, so only the folders before it are kept:
                    // {a, b, f.bin} becomes {a, b}.
                    string[] destinationFolders = new string[directories.Length - 1];
                    Array.Copy(directories, destinationFolders, destinationFolders.Length);

                    bool[] createThis = new bool[destinationFolders.Length];
                    for (int i = 0; i < createThis.Length; i++)
                    {
                        createThis[i] = false;
                    }

                    // Walks from the deepest folder upward, marking each missing one until an
                    // existing ancestor is found; e.g. if "/a/b/" is missing but "/a/" exists,
                    // only index 1 is marked.
                    for (int pathDepth = destinationFolders.Length; pathDepth > 0; pathDepth--)
                    {
                        destination = "/";
                        for (int i = 0; i < pathDepth; i++)
                        {
                            destination = destination + destinationFolders[i] + "/";
                        }

                        if (Action_Exist(destination))
                        {
                            break;
                        }
                        createThis[pathDepth - 1] = true;
                    }

                    // Creates the marked folders from shallowest to deepest, so each parent exists
                    // before its child.
                    for (int i = 0; i < destinationFolders.Length; i++)
                    {
                        string destinationPath = "/";
                        for (int j = 0; j < i + 1; j++)
                        {
                            destinationPath = destinationPath + destinationFolders[j] + "/";
                        }
                        if (createThis[i])
                        {
                            Action_FileCommandMKDir(destinationPath);
                            LogDebugInfo("Created folder " + destinationPath);
                        }
                    }
                }
                // The retry happens even when no folder was created; the existence checks above
                // use paths without the memory area.
                Send_File(file, path, key);
            }
        }

        private void Action_FileCommandDelete(string filename)
        {
            ScriptCommandFrame commandFrame = null;
            ScriptCommandFrame response = null;


            commandFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_FILE_DEL");
            // File names are sent with a trailing NUL character, as in the other file commands
            // here.
            commandFrame.EditParameter("File name", filename.ToString() + '\0');
            response = Send(commandFrame);
                
            if (response == null)
            {
                throw new Exception("Timeout.");
            }

            // Any reply other than OK or ERROR is reported as unexpected, while ERROR is reported
            // as a failed delete.
            if (!response.Name.Equals("BL_RESPONSE_OK") && !response.Name.Equals("BL_RESPONSE_ERROR"))
            {
                throw new Exception("Unexpected answer.");
            }

            if (!response.Name.Equals("BL_RESPONSE_OK"))
            {
                throw new Exception("Failed to delete " + filename);
            }
        }

        private BootInfo Action_GetBootInfo()
        {
            // Results are cached per m_currentLevel, so only the first request at each level
            // reaches the device.
            if (m_bootInfoTable[m_currentLevel] != null)  // Boot version is requested several times.
            {
                return (BootInfo)m_bootInfoTable[m_currentLevel];
            }

            ScriptCommandFrame commandFrame = Send(m_Mboot.GetSriptCommandFrame("BL_COMMAND_GET_BOOT_INFO"));

            if (commandFrame == null)
            {
                throw new Exception("Timeout.");
            }

            if (commandFrame.Name.ToString().Equals("BL_RESPONSE_BOOT_INFO"))
            {
                // Add is reached only when no entry exists for this level, so it does not collide
                // with a cached one.
                m_bootInfoTable.Add(m_currentLevel, new BootInfo(commandFrame));
                return (BootInfo)m_bootInfoTable[m_currentLevel];

            }
            else
            {
                throw new Exception("Failed to get boot info.");
            }
        }

        private ushort Action_GetBootID()
        {
            // ID and version come from the same cached BootInfo, so asking for both costs one
            // device request per level.
            return Convert.ToUInt16(Action_GetBootInfo().ID);
        }

        private byte Action_GetBootVersion()
        {
            return Convert.ToByte(Action_GetBootInfo().Version);
        }

        private void Action_FileCommandRMDir(string Dirname)
        {
            ScriptCommandFrame commandFrame = null;
            ScriptCommandFrame response = null;

            commandFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_FILE_RMDIR");
            commandFrame.EditParameter("Dir name", Dirname.ToString()+ '\0');
            response = Send(commandFrame);

            if (response == null)
            {
                throw new Exception("Timeout.");
            }

            if (!response.Name.Equals("BL_RESPONSE_OK"))
            {
                throw new Exception("Failed to remove directory " + Dirname);
            }

        }

        private void Action_FileCommandMKDir(string Dirname)
        {
            ScriptCommandFrame commandFrame = null;
            ScriptCommandFrame response = null;

            commandFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_FILE_MKDIR");
            commandFrame.EditParameter("Dir name", Dirname.ToString() + '\0');
            response = Send(commandFrame);

            if (response == null)
            {
                throw new Exception("Timeout.");
            }

            if (!response.Name.Equals("BL_RESPONSE_OK"))
            {
                throw new Exception("Failed to make directory " + Dirname);
            }
        }

        private void Action_FileCommandFormat(string Diskname)
        {
            ScriptCommandFrame commandFrame = null;
            ScriptCommandFrame response = null;

            commandFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_FILE_FORMAT");
            commandFrame.EditParameter("Disk name", Diskname.ToString() + '\0');
            response = Send(commandFrame);

            if (response == null)
            {
                throw new Exception("Timeout.");
            }

            if (!response.Name.Equals("BL_RESPONSE_OK"))
            {
                throw new Exception("Failed to format " + Diskname);
            }
        }

        /// <summary>
        /// Returns one listing entry per call; callers enumerate a folder by raising entry from 0
        /// until this throws, which they take as the end of the list.
        /// </summary>
        private string Action_FileCommandDir(string Dirname,uint entry)
        {
            ScriptCommandFrame commandFrame = null;
            ScriptCommandFrame response = null;

            commandFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_FILE_DIR");
			commandFrame.EditParameter("Entry", entry.ToString());
            commandFrame.EditParameter("Dir name", Dirname.ToString() + '\0');
            response = Send(commandFrame);

            if (response == null)
            {
                throw new Exception("Timeout.");
            }
			
            if (response.Name.Equals("BL_RESPONSE_FILE_DIR"))
            {
                return response.GetParameterAsString("Entry");
            }
			
            throw new Exception("Failed to get directory listing.");
        }

        private uint[] Action_FileCommandDiskInfo(string Diskname)
        {
            ScriptCommandFrame commandFrame = null;
            ScriptCommandFrame response = null;

            // total, free, used, block size
            uint[] diskInfo = new uint[4];

            commandFrame = m_Mboot.GetSriptCommandFrame("BL_COMMAND_FILE_DISKINFO");
            commandFrame.EditParameter("Disk name", Diskname.ToString() + '\0');
            response = Send(commandFrame);

            if (response == null)
            {
                throw new Exception("Timeout.");
            }

            if (response.Name.Equals("BL_RESPONSE_FILE_DISKINFO"))
            {
                // Each field is converted from the reply's text; a non-numeric or negative value
                // throws a format or overflow exception.
                diskInfo[0] = Convert.ToUInt32(response.GetParameterAsString("Total"));
                diskInfo[1] = Convert.ToUInt32(response.GetParameterAsString("Free"));
                diskInfo[2] = Convert.ToUInt32(response.GetParameterAsString("Used"));
                diskInfo[3] = Convert.ToUInt32(response.GetParameterAsString("Block size"));

                return diskInfo;
            }

            throw new Exception("Failed to get disk info.");
        }

        private uint Action_GetDiskTotal(string diskName)
        {
            // Each of these getters sends a full DISKINFO command and keeps one of the four
            // fields.
            return Action_FileCommandDiskInfo(diskName)[0];
        }

        private uint Action_GetDiskFree(string diskName)
        {
            return Action_FileCommandDiskInfo(diskName)[1];
        }

        private uint Action_GetDiskUsed(string diskName)
        {
            return Action_FileCommandDiskInfo(diskName)[2];
        }

        private uint Action_GetDiskBlock(string diskName)
        {
            return Action_FileCommandDiskInfo(diskName)[3];
        }

        private bool Action_Exist(string path)
        {
            // A '.' anywhere in the path marks it as a file, so folder paths that contain a dot
            // are checked as files.
            if (path.Contains(".")) //if is file
            {
                try
                {
                    // Splits at the last '/': "/a/b/log.txt" gives folder "/a/b" and file
                    // "log.txt".
                    string folder = path.Remove(path.LastIndexOf('/'), path.Length - path.LastIndexOf('/'));
                    string file = path.Remove(0,path.LastIndexOf('/') + 1);

                    for (uint i = 0; i < uint.MaxValue; i++)
                    {
                        // The first 28 characters of an entry hold the padded name, which is
                        // trimmed and compared case-insensitively. The loop ends when the listing
                        // call throws past the last entry; that exception is caught and the method
                        // returns false.
                        if (Action_FileCommandDir(folder, i).Substring(0, 28).Trim().ToLower() == file.ToLower())
                        {
                            return true; 
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogDebugInfo(ex.Message);
                }
            }
            else  // is folder
            {
                try
                {
                    // A folder counts as existing if its first listing entry can be read.
                    Action_FileCommandDir(path, 0);
                    return true;
                }
                catch (Exception ex)
                {
                    LogDebugInfo(ex.Message);
                    // No reponse means that folder is incorrect, return false.
                }
            }
            return false;
        }

        /// <summary>
        /// The list passed in is replaced by a new one, which is filled with raw entries until the
        /// listing call throws.
        /// </summary>
        private void GetDirList(string dirPath,ref List<string> list)
        {
            LogDebugInfo("Getting directory listing for path " + dirPath + ".");
            list = new List<string>();
			
            try
            {
                for (uint i = 0; i < uint.MaxValue; i++)
                {

                    list.Add(Action_FileCommandDir(dirPath, i)); 
                    // i equals the index of the entry just added, because the list starts empty
                    // and grows by one per pass.
                    LogDebugInfo("Found entry " + list[(int)i]);
                }
            }
            catch (Exception ex)
            {
                LogDebugInfo(ex.Message);
                // At the end error is returned, no more data from boot.
            }
        }

        /// <summary>
        /// Deletes the files in a folder and, when clearOnlyFiles is false, also its subfolders
        /// recursively and then the folder itself. It returns false on the first failed delete or
        /// rmdir instead of throwing.
        /// </summary>
        private bool ClearFolder(string folderPath, bool clearOnlyFiles)
        {
            List<string> list = null;

            GetDirList(folderPath, ref list);

            string filename;

            // The loop starts at index 2, so the first two entries returned by the device are
            // never deleted.
            for (int i = 2; i < list.Count; i++)
            {
                // The name is taken from the first 28 characters with every space removed,
                // including spaces inside the name.
                filename = string.Empty;
                // remove space
                for (int j = 0; j < 28; j++) { if (list[i][j] != ' ') { filename += list[i][j]; } }   

                // An entry containing "DIR" anywhere is treated as a folder; with clearOnlyFiles
                // set, folders are skipped.
                if (list[i].Contains("DIR"))
                {
                    // Path.Combine can insert '\\' on Windows, so separators are turned into '/':
                    // "/data" and "A.TXT" give "/data/A.TXT".
                    if (!clearOnlyFiles && !ClearFolder(Path.Combine(folderPath, filename).Replace("\\", "/"), clearOnlyFiles))
                    {
                        return false;
                    }
                }
                else
                {
                    try
                    {
                        Action_FileCommandDelete(Path.Combine(folderPath, filename).Replace("\\", "/"));
                    }
                    catch (Exception ex)
                    {
                        LogDebugInfo(ex.Message);
                        return false;
                    }
                }
            }

            if (clearOnlyFiles)
            {
                return true;
            }
            else
            {
                try
                {
                    Action_FileCommandRMDir(folderPath);
                    return true;
                }
                catch (Exception ex)
                {
                    LogDebugInfo(ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Splits at the first ':': "3:/a/b" gives area "3" and destination "/a/b", "3:" gives an
        /// empty destination, and a path without ':' throws.
        /// </summary>
        private void ParsePath(string path, out string memoryArea, out string destination)
        {
            memoryArea = string.Empty;
            destination = string.Empty;

            int start = path.IndexOf(":");

            if (start == -1)
            {
                throw new Exception("Invalid path syntax. Failed to parse memory area.");
            }
            else
            {
                memoryArea = path.Substring(0, start);

                if (!path.EndsWith(":"))
                {
                    destination = path.Substring(start + 1);
                }
            }
        }

        /// <summary>
        /// Forwards DPC batch debug output into this logic's log.
        /// </summary>
        private void DPC_DPCInfoEvent(object sender, string debugInfo)
        {
            LogDebugInfo(debugInfo);
        }

        private void DPCConn_DPCConnectorInfoEvent(object sender, string debugInfo)
        {
            LogDebugInfo(debugInfo);
        }
        #endregion

        #region ISUTMbootLogic Members

        /// <summary>
        /// Read-only views of the base-class loading-status fields, exposed through ISUTMbootLogic.
        /// </summary>
        public bool FileLoading
        {
            get { return m_file_loading; }
        }

        public string FileLoadStatus
        {
            get { return m_file_loadStatus; }
        }

        public uint FileStatusMax
        {
            get { return m_file_statusMax; }
        }

        public uint FileStatusNow
        {
            get { return m_file_statusNow; }
        }

        #endregion

    }
}
