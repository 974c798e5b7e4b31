/*
 * Holds process-wide static settings for the library: a TEA key kept as a hex string and a fixed
 * list of script command names. Both are reached only through static properties, so every caller
 * in the process shares the same values. The parameterless constructor adds no state, and creating
 * instances changes nothing.
 */
using System;
using System.IO.Ports;

namespace Mboot
{
    /// <summary>
    /// Defines used in the Mboot library.
    /// </summary>
    public class MbootDefines
    {
        /// <summary>
        /// String containing the Hex value of the TEA key.
        /// In case no key is defined use: "0123456789ABCDEF".
        /// </summary>
        private static string m_sTEAKey = "0123456789ABCDEF";

        /// <summary>
        /// This array of 34 script command names in a fixed order is created once, when the class
        /// is first used, and shared by all readers.
        /// </summary>
        private static string[] m_sScriptCommands = { "getVersionAction",
                                                        "getDeviceAction",
                                                        "closeRelayAction",
                                                        "openRelayAction",
                                                        "eraseAction",
                                                        "exitAction",
                                                        "keepAliveAction",
                                                        "resetFrameNumberAction",
                                                        "sendLoaderAction",
                                                        "sendMpiResetAction",
                                                        "sendHmiResetAction",
                                                        "sendSrecAction",
                                                        "setResponseLevelAction",
                                                        "setKeyAction",
                                                        "waitUntilReadyAction",
                                                        "waitForConnectAction",
                                                        "setSendLevelAction",
                                                        "setMemoryAreaAction",
                                                        "encryptAction",
                                                        "decryptAction",
                                                        "loadKeyFromFileAction",
                                                        "vcxDownloadFile",
                                                        "setBaudRateAction",
                                                        "getBaudRateAction",
                                                        "setFilenameAction",
                                                        "createFrameFileAction",
                                                        "vcxLoad",
                                                        "vcxOpen",
                                                        "vcxClose",
                                                        "vcxAddFile",
                                                        "setEncryptedResponsesAction",
                                                        "readAction",
                                                        "setStatusTextAction",
                                                        "waitAction" };

        /// <summary>
        /// Constructor
        /// </summary>
        public MbootDefines()
        {
        }

        /// <summary>
        /// TEA key getter and setter.
        /// </summary>
        public static string TEAKey
        {
            // Returns whatever string was last assigned, or the initial value if nothing has been
            // assigned.
            get
            {
                return m_sTEAKey;
            }
            // Setting the key replaces it for every user in the process. Nothing here checks the
            // length or hex format, so any string, including an empty one, is stored as given.
            set
            {
                m_sTEAKey = value;
            }
        }

        /// <summary>
        /// Script command getter.
        /// </summary>
        public static string[] ScriptCommands
        {
            // Returns the array instance itself rather than a copy, so a caller that writes into
            // it changes the names every later reader sees.
            get
            {
                return m_sScriptCommands;
            }
        }
    }
}
