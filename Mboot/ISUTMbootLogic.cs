/*
 * Declares the contract for a bootloader session: connecting with a loader file, route and key,
 * sending files or named actions, reading device properties, and reporting progress through
 * read-only status properties and a debug text event.
 */
using System;

namespace Mboot
{
    /// <summary>
    /// Signature of MbootDebugInfoEvent, passing the sender and one debug text.
    /// </summary>
    public delegate void MbootLogicDebugInfoEventDelegate(object sender, string debugInfo);

    public interface ISUTMbootLogic
    {
        void Connect(byte[] loaderFile, string route, string loaderPath, string loaderAddress, string key, string resetCommand);
        void Close();

        void SendFile(byte[] file, string path, string key);
        /// <summary>
        /// The result is typed object, so callers must cast it to suit the action they ran.
        /// </summary>
        object ExecuteAction(string action, byte[] file, string path, string key);

        void PreActionHook(string hookName, string filename);
        void PostActionHook(string hookName, string filename);

        string GetDevicePropertyAsString(int property);
        int GetDevicePropertyAsInteger(int property);

        event MbootLogicDebugInfoEventDelegate MbootDebugInfoEvent;

        bool FileLoading
        {
            get;
        }

        string FileLoadStatus
        {
            get;
        }

        UInt32 FileStatusMax
        {
            get;
        }

        /// <summary>
        /// Paired with FileStatusMax; both are unsigned, so a progress fraction needs a cast before
        /// dividing.
        /// </summary>
        UInt32 FileStatusNow
        {
            get;
        }

        /// <summary>
        /// Write-only, so callers cannot read back the flag they set.
        /// </summary>
        bool Debug
        {
            set;
        }

        UInt32 MaxBaudrate
        {
            get;
            set;
        }

        bool KeepAlive
        {
            get;
            set;
        }
    }
}
