using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows;
using SUT.Settings;

namespace SUT
{
    /// <summary>
    /// The program: reads the command line, loads the user options and the language, starts the session log, sets the
    /// version numbers SUTDomain checks against, then shows the main window. At exit it saves the options and the session,
    /// removes the temporary files and ends with ExitCode.
    /// </summary>
    /// <remarks>
    /// Command line: "silent" starts and ends the program without showing it (MainWindow ends it with exit code 0 after its
    /// constructor); every other argument (prod, dlappl, msa, keepmode, debug, a .dat/.ini start-up file, a .vcx file) is
    /// handed to MainWindow in Parameters.
    /// </remarks>
    public partial class App : Application
    {
        #region Fields

        private const string m_silentParameter = "silent";
        private const string m_optionsFileName = "UserOptions.xml";
        private const string m_splashImage = "Images/main_logo.png";

        /// <summary>
        /// Syntax version of the VCX packages this program reads (SyntaxVer of a package's content.vdb).
        /// </summary>
        private const int m_supportedVCXVersion = 1;

        private static OptionManager m_optionManager = new OptionManager();
        private static LanguageManager m_language;
        private static List<string> m_parameters = new List<string>();
        private static List<string> m_temporaryFiles = new List<string>();
        private static int m_exitCode;

        private bool m_silent;
        private SplashScreen m_splash;

        #endregion

        #region Start and exit

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            foreach (string argument in e.Args)
            {
                // The match ignores case, so "SILENT" works too; this argument is never passed on
                // to MainWindow.
                if (argument.ToLower() == m_silentParameter)
                {
                    m_silent = true;
                }
                else
                {
                    // The other arguments are kept in command-line order.
                    m_parameters.Add(argument);
                }
            }

            if (!m_silent)
            {
                // MainWindow closes it at the end of its constructor
                m_splash = new SplashScreen(m_splashImage);
                // With autoClose false the splash stays up past the first rendered frame until
                // someone closes it.
                m_splash.Show(false);
            }

            try
            {
                // The version numbers are set before any window is created, so SUTDomain has them
                // when it checks a VCX package.
                SUTDomain.SUTSettings.Version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                SUTDomain.SUTSettings.SupportedVCXVersion = m_supportedVCXVersion;
                // This overrides the appVersion resource, so the About box shows the assembly
                // version.
                Resources["appVersion"] = SUTDomain.SUTSettings.Version;

                // Options first: the language file and the main window's fields are taken from them
                LoadOptions();

                m_language = new LanguageManager();
                m_language.Initialize();

                SUTSession.StartNewSession();

                MainWindow window = new MainWindow();
                window.Show();
            }
            catch (Exception ex)
            {
                // OnExit copies the static ExitCode into the process exit code, so setting it here
                // is what makes the code 1.
                ExitCode = 1;

                if (m_splash != null)
                {
                    // The splash is closed at once so the error box is not hidden behind it.
                    m_splash.Close(TimeSpan.Zero);
                }
                // In silent mode a failed start shows nothing and is reported only by exit code 1.
                if (!m_silent)
                {
                    MessageBox.Show("Failed to start the program. " + ex.Message, GetProductName(), MessageBoxButton.OK, MessageBoxImage.Error);
                }

                Shutdown(ExitCode);
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            SaveOptions();
            SUTSession.SaveCurrentSession();
            DeleteTemporaryFiles();

            // The static ExitCode always replaces whatever code was passed to Shutdown.
            e.ApplicationExitCode = ExitCode;
            base.OnExit(e);
        }

        private void DeleteTemporaryFiles()
        {
            // Each file is deleted on its own, so one failure does not stop the rest.
            foreach (string file in m_temporaryFiles)
            {
                try
                {
                    File.Delete(file);
                }
                catch (Exception)
                {
                    // still in use (e.g. by the updater): left in the system's temporary folder
                }
            }
            // The list is cleared, so a second call deletes nothing.
            m_temporaryFiles.Clear();
        }

        #endregion

        #region Options

        /// <summary>
        /// Writes the options to OptionsFilepath.
        /// </summary>
        public void SaveOptions()
        {
            m_optionManager.SaveOptions(OptionsFilepath);
        }

        /// <summary>
        /// Reads the options from OptionsFilepath; when that fails (reported as OPT1/OPT2) the options stay as they were.
        /// </summary>
        public void LoadOptions()
        {
            m_optionManager.LoadOptions(OptionsFilepath);
        }

        #endregion

        #region Program information

        /// <summary>
        /// Company of the program (assembly attribute).
        /// </summary>
        public static string GetCompanyName()
        {
            // The assembly must carry an AssemblyCompany attribute; without one this line throws.
            return ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyCompanyAttribute))).Company;
        }

        /// <summary>
        /// Product name of the program (assembly attribute).
        /// </summary>
        public static string GetProductName()
        {
            return ((AssemblyProductAttribute)Attribute.GetCustomAttribute(Assembly.GetExecutingAssembly(), typeof(AssemblyProductAttribute))).Product;
        }

        /// <summary>
        /// Folder of the user's program data: %APPDATA%\company\product (options file, session logs).
        /// </summary>
        public static string GetApplicationDataLocation()
        {
            // The user's options and logs live under this folder. The company and product names
            // are part of the path, so changing either attribute moves the folder.
            return Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\" + GetCompanyName() + "\\" + GetProductName();
        }

        /// <summary>
        /// Language file to use when the one in the options is not there: the one of the user's UI language (e.g. "en.xml").
        /// </summary>
        public string GetCustomLanguage()
        {
            // For example, an English UI gives "en.xml". The invariant culture gives "iv.xml".
            return CultureInfo.CurrentUICulture.TwoLetterISOLanguageName + ".xml";
        }

        #endregion

        #region Properties

        /// <summary>
        /// The user options (the current ones of the option manager: LoadOptions replaces them).
        /// </summary>
        public static Options Options
        {
            get { return m_optionManager.Options; }
        }

        /// <summary>
        /// Path of the user options file.
        /// </summary>
        public static string OptionsFilepath
        {
            // The path is rebuilt on every read, for example
            // %APPDATA%\<company>\<product>\UserOptions.xml.
            get { return GetApplicationDataLocation() + "\\" + m_optionsFileName; }
        }

        public static LanguageManager Language
        {
            get { return m_language; }
        }

        /// <summary>
        /// Command-line arguments for MainWindow.ExecuteStartupCommand.
        /// </summary>
        public static List<string> Parameters
        {
            get { return m_parameters; }
        }

        /// <summary>
        /// Files removed at exit.
        /// </summary>
        public static List<string> TemporaryFiles
        {
            get { return m_temporaryFiles; }
        }

        /// <summary>
        /// Exit code of the process: 0 loaded (or nothing loaded), 1 loading or start-up failed, 2 loading cancelled by the user.
        /// </summary>
        public static int ExitCode
        {
            get { return m_exitCode; }
            set { m_exitCode = value; }
        }

        public bool Silent
        {
            get { return m_silent; }
        }

        /// <summary>
        /// The splash screen shown while the program starts (null when Silent).
        /// </summary>
        public SplashScreen Splash
        {
            get { return m_splash; }
        }

        #endregion
    }
}
