/*
 * Defines the user options tree that XmlSerializer writes under a UserOptions root, split into
 * communication, debug, HMI and general groups. It also defines OptionManager, which holds the
 * current Options. Each group has a parameterless constructor, which the serializer uses and which
 * leaves values at their type defaults, and a bool constructor that fills in defaults. LoadOptions
 * deserializes a file and swaps the result in under m_lock only on success. SaveOptions serializes
 * the held object under the same lock, and the Options property reads it under that lock.
 */
using System;
using System.Xml.Serialization;
using System.Windows;

namespace SUT.Settings
{
    /// <summary>
    /// Options
    /// </summary>
    [XmlRoot("UserOptions")]
    public class Options
    {
        /// <summary>
        /// Field initializers use the parameterless group constructors, so new Options() has every
        /// group present but unset, for example BaudRate 0 and ComPort null.
        /// </summary>
        public CommunicationOptions CommOptions = new CommunicationOptions();
        public DebugOptions DebugOptions = new DebugOptions();
        public HMIOptions HMIOptions = new HMIOptions();
        public GeneralOptions GeneralOptions = new GeneralOptions();

        /// <summary>
        /// Constructor.
        /// </summary>
        public Options()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public Options(bool initDefaults)
        {
            // The group constructors do not read the flag, so Options(false) sets the defaults
            // just as Options(true) does.
            CommOptions = new CommunicationOptions(initDefaults);
            DebugOptions = new DebugOptions(initDefaults);
            GeneralOptions = new GeneralOptions(initDefaults);
            HMIOptions = new HMIOptions(initDefaults);
        }
    }

    /// <summary>
    /// Class for communication options.
    /// </summary>
    public class CommunicationOptions
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public CommunicationOptions()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public CommunicationOptions(bool initDefault)
        {
            BaudRate = 9600;
            ComPort = "COM1";
        }

        public int BaudRate { get; set; }
        public string ComPort { get; set; }
    }

    /// <summary>
    /// Class for debugging options.
    /// </summary>
    public class DebugOptions
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DebugOptions()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public DebugOptions(bool initDefault)
        {
            KeepMode = false;
            LogActive = false;
        }

        public bool LogActive { get; set; }
        public bool KeepMode { get; set; }
    }

    /// <summary>
    /// Class for HMI options.
    /// </summary>
    public class HMIOptions
    {
        private uint m_MaxMessageSize = 0;
        private uint m_MaxBlockSize = 0;
        private uint m_FileSendBlockSize = 0;
        /// <summary>
        /// Private, so it is not serialized; it is the fallback for any size left at 0.
        /// </summary>
        private uint m_DefaultSize = 512; //Miscdata service does not need more. Supports also Activation clear event.

        /// <summary>
        /// Constructor.
        /// </summary>
        public HMIOptions()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public HMIOptions(bool initDefault)
        {
            // FileSendBlockSize is left at 0 here, so it reads as the fallback of 492.
            MaxMessageSize = m_DefaultSize;
            MaxBlockSize = m_DefaultSize;
         }

        public uint MaxMessageSize
        {
            get
            {
                // Zero means unset and reads as 512. Setting 0 therefore restores the default, and
                // serializing an unset value writes 512 rather than 0.
                if (m_MaxMessageSize == 0)
                {
                    return m_DefaultSize;
                }
                else
                {
                    return m_MaxMessageSize;
                }
            }
            set
            {
                m_MaxMessageSize = value;
            }
        }

        public uint MaxBlockSize
        {
            get
            {
                if (m_MaxBlockSize == 0)
                {
                    return m_DefaultSize;
                }
                else
                {
                    return m_MaxBlockSize;
                }
            }
            set
            {
                m_MaxBlockSize = value;
            }
        }

        public uint FileSendBlockSize
        {
            get
            {
                if (m_FileSendBlockSize == 0)
                {
                    // With nothing set, this yields 512 - 20 = 492.
                    return m_DefaultSize - 20;   // Not more than MaxBlockSize
                }
                else
                {
                    return m_FileSendBlockSize;
                }
            }
            set
            {
                m_FileSendBlockSize = value;
            }
        }
    }

    /// <summary>
    /// Class for general options.
    /// </summary>
    public class GeneralOptions
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public GeneralOptions()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public GeneralOptions(bool initDefault)
        {
            // Language and BrandFileCreationDate are not set here and stay null until they are
            // assigned or loaded.
            AutoClose = false;
            AutoScan = true;
            CheckForUpdatesVisibility = System.Windows.Visibility.Visible;
            AutomaticUpdateCheck = true;
        }

        public bool AutoClose { get; set; }
        public bool AutoScan { get; set; }
        public string Language { get; set; }
        public string BrandFileCreationDate { get; set; }
        public Visibility CheckForUpdatesVisibility { get; set; }
        public bool AutomaticUpdateCheck { get; set; }
    }

    /// <summary>
    /// Options manager.
    /// </summary>
    internal class OptionManager
    {
        // Container for options
        private Options m_options = new Options(true);
        // Guards m_options, which LoadOptions replaces
        private readonly object m_lock = new object();

        /// <summary>
        /// Constructor
        /// </summary>
        public OptionManager()
        {
        }

        #region "Public methods"

        /// <summary>
        /// Load user options from file.
        /// </summary>
        /// <param name="filePath">File path</param>
        ///<returns>True if success, false otherwise</returns>
        public bool LoadOptions(string filePath)
        {
            // A missing file is reported as OPT1 and a read or parse failure as OPT2. Both return
            // false and leave the current options in place.
            Options options;

            try
            {
                if (System.IO.File.Exists(filePath) == false)
                {
                    DCTUtils.EventReporting.EventStorage.AddAndReport(new DCTUtils.EventReporting.DCTEvent(DCTUtils.EventDefinitionManager.GetDefinitionText("OPT1"), DCTUtils.EventReporting.DCTEvent.EventType.Error));
                    return false;
                }

                // Serializing settings
                XmlSerializer mySerializer = new XmlSerializer(typeof(Options));
                // The reader is closed in finally, so a failed deserialization does not leave the
                // file open.
                System.IO.TextReader optionFile = new System.IO.StreamReader(filePath);
                try
                {
                    options = (Options)mySerializer.Deserialize(optionFile);
                }
                finally
                {
                    optionFile.Close();
                }
            }
            catch (Exception ex)
            {
                DCTUtils.EventReporting.EventStorage.AddAndReport(new DCTUtils.EventReporting.DCTEvent(DCTUtils.EventDefinitionManager.GetDefinitionText("OPT2") + DCTUtils.EventDefinitionManager.FormatException(ex.Message), DCTUtils.EventReporting.DCTEvent.EventType.Error));
                return false;
            }

            // Only the swap is locked and parsing runs outside the lock, so readers see either the
            // old object or the complete new one.
            lock (m_lock)
            {
                m_options = options;
            }

            return true;
        }

        /// <summary>
        /// Save user options to file.
        /// </summary>
        /// <param name="filePath">File path</param>
        ///<returns>True if success, false otherwise</returns>
        public bool SaveOptions(string filePath)
        {
            // The lock is held for the whole write, so LoadOptions cannot replace m_options while
            // it is being serialized.
            lock (m_lock)
            {
                // The folder is everything before the last backslash; for example,
                // C:\Users\x\opts.xml gives C:\Users\x. A path with no backslash makes Substring
                // throw, which leads to a return of false.
                try
                {
                    // Create apllication folder if it doesn't exist
                    string folder = filePath.Substring(0, filePath.LastIndexOf('\\'));
                    if (System.IO.Directory.Exists(folder) == false)
                    {
                        System.IO.Directory.CreateDirectory(folder);
                    }

                    // Serializing settings
                    XmlSerializer mySerializer = new XmlSerializer(typeof(Options));
                    System.IO.TextWriter optionFile = new System.IO.StreamWriter(filePath);
                    try
                    {
                        mySerializer.Serialize(optionFile, m_options);
                    }
                    finally
                    {
                        optionFile.Close();
                    }
                }
                catch (Exception ex)
                {
                    // Failures only return false; unlike LoadOptions, no event is reported.
                    string error = ex.Message;
                    return false;
                }
                return true;
            }
        }

        #endregion

        #region "Public properties"

        public Options Options
        {
            get
            {
				Options copyOptions;

                lock (m_lock)
                {
                    // The reference is read under the lock. Callers receive the held instance
                    // itself, so their edits apply to it until LoadOptions swaps in another.
                    copyOptions = m_options;
                }
                return copyOptions;
            }
        }

        #endregion
    }
}
