/*
 * Shows loading progress for an SUTDomainMain by polling it from a DispatcherTimer every 50 ms
 * once the control becomes visible. Each tick copies the domain's overall, package and content
 * counters into three progress bars, switching a bar to indeterminate while its loader is active
 * but has no counts yet, and puts the percentage into the main window title. Ticks are skipped for
 * up to 3000 ms until the domain reports LoadingStarted. When the domain stops loading, the timer
 * stops, the event log may be written, the exit code and final message are set, and the window
 * either closes or asks the user whether to close or raise NextViewEvent.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using System.Windows.Threading;

using DCTUtils.EventReporting;
using DCTUtils.UIComponents;

namespace SUT
{
    public partial class LoadingView : UserControl
    {
        // Events
        public event NextViewSelect NextViewEvent;

        /// <summary>
        /// OVERALL is passed to ChangeProgressBarMode, but that method acts only on FILE and
        /// FOLDER.
        /// </summary>
        private enum ProgressBarName { OVERALL, FILE, FOLDER };
        /// <summary>
        /// ASCENDING and DESCENDING both give a determinate bar; only LOOP makes it indeterminate.
        /// </summary>
        private enum ProgressBarMode { ASCENDING, DESCENDING, LOOP };

        /// <summary>
        /// Replaced by SetLanguage, then on each tick with the package progress, and finally with
        /// the result text; read through StatusMessage.
        /// </summary>
        private string m_statusMessage = "Loading... Please wait.";

        private SUTDomain.SUTDomainMain m_domain;

        private DispatcherTimer m_statusUpdateTimer; // Status update ticks happen at the same interval as setup status updates.
        
        // this delay is used to wait until SUT has started loading things
        private uint m_startupTimer = 0;
        private bool m_timerStarting = true; // indicates whether timer has just been started (and to ignore messages before SUT has started loading)
        private uint m_timerMaxStartUpTime = 3000; // max startup time in ms
        /// <summary>
        /// Must match the timer interval, because the startup wait adds this value once per tick
        /// instead of measuring elapsed time.
        /// </summary>
        private ushort m_timerTickInMs = 50;

        /// <summary>
        /// Title captured at construction; ticks prefix it with the percentage and the end of
        /// loading restores it.
        /// </summary>
        private string m_tempMainTitle = string.Empty;

        public LoadingView(SUTDomain.SUTDomainMain domain)
        {
            InitializeComponent();
            // Runs after InitializeComponent because it writes to text blocks created there.
            SetLanguage();

            m_tempMainTitle = ((MainWindow)System.Windows.Application.Current.MainWindow).Title;
            m_domain = domain;          
        }

        public void SetLanguage()
        {
            m_statusMessage = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0023");// "Loading... Please wait.";
            OverallStatusTextBlock.Text = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0024"); // "Overall:";
            FolderTextBlock.Text = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0025"); // "Package progress:";
            FileStatusTextBlock.Text = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0026"); // "Content progress:";
        }

        /// <summary>
        /// Resets the startup wait, so each showing waits again for the domain to begin loading.
        /// </summary>
        private void StartStatusTimer()
        {
            m_timerStarting = true;
            m_startupTimer = 0;
            m_statusUpdateTimer = new DispatcherTimer();
            m_statusUpdateTimer.Interval = new TimeSpan(0, 0, 0, 0, m_timerTickInMs); // status update interval
            m_statusUpdateTimer.Tick += new EventHandler(statusUpdateTimer_Tick);
            m_statusUpdateTimer.Start();
        }

        /// <summary>
        /// The OVERALL bar matches neither check and is left unchanged.
        /// </summary>
        private void ChangeProgressBarMode(ProgressBarName name, ProgressBarMode mode)
        {
            switch (mode)
            {
                case ProgressBarMode.ASCENDING:
                case ProgressBarMode.DESCENDING:
                    if (name == ProgressBarName.FILE) FileProgressBar.IsIndeterminate = false;
                    if (name == ProgressBarName.FOLDER) FolderProgressBar.IsIndeterminate = false;
                    break;
                case ProgressBarMode.LOOP:
                    if (name == ProgressBarName.FILE) FileProgressBar.IsIndeterminate = true;
                    if (name == ProgressBarName.FOLDER) FolderProgressBar.IsIndeterminate = true;
                    break;
            }
        }

        private bool IsOverallProgressBarInConnectingMode()
        {
            return false;
        }

        /// <summary>
        /// A bar counts as connecting when its loader is active but its max and current counts are
        /// both still zero.
        /// </summary>
        private bool IsFileProgressBarInConnectingMode()
        {
            if (m_domain.FileLoader.FileStatusMax == 0 && m_domain.FileLoader.FileStatusNow == 0 &&
               m_domain.FileLoader.FileLoading == true) return true;
            return false;
        }

        private bool IsFolderProgressBarInConnectingMode()
        {
            if (m_domain.FileLoader.FolderStatusMax == 0 && m_domain.FileLoader.FolderStatusNow == 0 &&
               m_domain.FileLoader.FolderLoading == true) return true;
            return false;
        }

        /// <summary>
        /// Maximum 1 and Value 0 show an empty bar with a non-zero range.
        /// </summary>
        private void ClearProgressBars()
        {
            OverallProgressBar.Maximum = 1;
            OverallProgressBar.Minimum = 0;
            OverallProgressBar.Value = 0;
            FolderProgressBar.Maximum = 1;
            FolderProgressBar.Minimum = 0;
            FolderProgressBar.Value = 0;
            FileProgressBar.Maximum = 1;
            FileProgressBar.Minimum = 0;
            FileProgressBar.Value = 0;
        }

        #region Event handlers

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Checks the Visibility property, not the event's new value; hiding the control does
            // not stop the timer here.
            if (Visibility == Visibility.Visible)
            {
                StartStatusTimer();
                ClearProgressBars();
            }
        }

        private void statusUpdateTimer_Tick(object sender, EventArgs e)
        {
            // In debug mode the package and content bars and their labels are forced visible on
            // every tick.
            if (((MainWindow)System.Windows.Application.Current.MainWindow).Debug)
            {
                FileProgressBar.Visibility = Visibility.Visible;
                FileStatusTextBlock.Visibility = Visibility.Visible;
                FolderProgressBar.Visibility = Visibility.Visible;
                FolderTextBlock.Visibility = Visibility.Visible;
            }

            // wait until SUT has started loading things
            if ((m_domain.LoadingStarted == false) && (m_timerStarting == true))
            {
                // 60 ticks of 50 ms reach 3000, which ends the wait even if loading has not
                // started.
                m_startupTimer += m_timerTickInMs;
                if (m_startupTimer < m_timerMaxStartUpTime) return;
            }
            // Once cleared, the wait is not entered again during this run, even if LoadingStarted
            // later reads false.
            m_timerStarting = false;

            // get setup status after startup delay
            uint progressvalue = (uint)(((double)(m_domain.StatusNow) / (double)(m_domain.StatusMax)) * 100);
            // The result is truncated toward zero and capped at 100, e.g. 2 of 3 gives 66, and 5
            // of 4 gives 125, which is shown as 100.
            if (progressvalue > 100) progressvalue = 100;
            string progress = progressvalue + "% " + App.Language.GetValueFromLanguageFileByID("lang_text_sut_0028"); // "complete...";

            m_statusMessage = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0027") + " \"" + m_domain.CurrentVCXPackage + "\" " + progress;

            // update window title and ui
            ((MainWindow)System.Windows.Application.Current.MainWindow).Title = progress + " - " + m_tempMainTitle;
            // The domain's status text replaces the Overall label set by SetLanguage on each tick.
            OverallStatusTextBlock.Text = m_domain.LoadStatus;

            if (OverallProgressBarConnecting == true)
            {
                // this case should never happen...
                ChangeProgressBarMode(ProgressBarName.OVERALL, ProgressBarMode.LOOP);
            }
            else
            {
                // OverallProgressBarConnecting is always false, so this branch runs on each tick.
                ChangeProgressBarMode(ProgressBarName.OVERALL, ProgressBarMode.ASCENDING);
                OverallProgressBar.Maximum = m_domain.StatusMax;
                OverallProgressBar.Value = m_domain.StatusNow;
            }

            // Content and package labels are also taken from the file loader on each tick.
            FileStatusTextBlock.Text = m_domain.FileLoader.FileLoadStatus;

            if (FileProgressBarConnecting == true)
            {
                ChangeProgressBarMode(ProgressBarName.FILE, ProgressBarMode.LOOP);
            }
            else
            {
                ChangeProgressBarMode(ProgressBarName.FILE, ProgressBarMode.ASCENDING);
                FileProgressBar.Maximum = m_domain.FileLoader.FileStatusMax;
                FileProgressBar.Value = m_domain.FileLoader.FileStatusNow;
            }

            FolderTextBlock.Text = m_domain.FileLoader.FolderLoadStatus;

            if (FolderProgressBarConnecting)
            {
                ChangeProgressBarMode(ProgressBarName.FOLDER, ProgressBarMode.LOOP);
            }
            else
            {
                ChangeProgressBarMode(ProgressBarName.FOLDER, ProgressBarMode.ASCENDING);
                FolderProgressBar.Maximum = m_domain.FileLoader.FolderStatusMax;
                FolderProgressBar.Value = m_domain.FileLoader.FolderStatusNow;
            }

            // loading is finished -> stop timer
            if (m_domain.Loading == false)
            {
                // Stopped first so no later tick runs this completion block again while the
                // message box below is open.
                m_statusUpdateTimer.Stop();

                MainWindow mainWindow = ((MainWindow)System.Windows.Application.Current.MainWindow);
                ((MainWindow)System.Windows.Application.Current.MainWindow).Title = m_tempMainTitle;

                // reset statusMessage from file load status to operation success/failure status
                string globalStatusMessage = string.Empty;
                string messageBoxText = string.Empty;
                
                MessageBoxImage image = MessageBoxImage.None;
                MessageBoxButton button;
                
                // The log is written only when an output file is set; a write failure goes to the
                // console and the rest of completion still runs.
                if (mainWindow.Outputfile != string.Empty)
                {
                    try
                    {
                        EventStorage.WriteLogFile(true, true, true, mainWindow.Outputfile, m_tempMainTitle);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Event log saving failure. " + ex.Message);
                    }
                }

                // set GUI
                if (m_domain.Success == false)
                {
                    // Exit code 1 marks failure and 0 marks success; both are set before the
                    // window may close below.
                    App.ExitCode = 1;

                    // The dialog header holds the failure text, then the domain's error message on
                    // a new line.
                    m_statusMessage = globalStatusMessage = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0032") + Environment.NewLine + m_domain.ErrorMessage;
                    EventStorage.AddEvent(new DCTEvent("Failed to load files.", DCTEvent.EventType.INFORMATION));

                    messageBoxText = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0031"); // "\nPress \"OK\" to view event log file.";
                    image = MessageBoxImage.Error;
                    button = MessageBoxButton.OK;
                }
                else
                {
                    // On success all three bars are filled to their maximum, whatever the last
                    // counters were.
                    OverallProgressBar.Value = OverallProgressBar.Maximum;
                    FolderProgressBar.Value = FolderProgressBar.Maximum;
                    FileProgressBar.Value = FileProgressBar.Maximum;

                    App.ExitCode = 0;

                    m_statusMessage = globalStatusMessage = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0030"); //"All files loaded.";
                    EventStorage.AddEvent(new DCTEvent("Files loaded successfully.", DCTEvent.EventType.INFORMATION));

                    messageBoxText = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0029"); // "All files loaded successfully.\nPress \"Yes\" to close program or \"No\" to continue using program.";
                    image = MessageBoxImage.Information;
                    button = MessageBoxButton.YesNo;
                }

                // Released after the log and the result have been recorded, before any close or
                // dialog.
                m_domain.ReleaseVCX();

                // set GUI when -shutdown argument is used
                if (mainWindow.Shutdown)
                {
                    // Shutdown closes after success or failure, while AutoClose closes only on
                    // success; either way no dialog is shown.
                    mainWindow.Close();
                    return;
                }
                else if (m_domain.Success && mainWindow.AutoClose)
                {
                    mainWindow.Close();
                    return;
                }

                // Failure offers only OK, which falls to default and raises NextViewEvent; on
                // success Yes closes and No also reaches default.
                MessageBoxResult returnValue = DCTUtils.UIComponents.CustomMessageBox.Show(Application.Current.MainWindow, globalStatusMessage, messageBoxText, button, image);
                switch (returnValue)
                {
                    case MessageBoxResult.Yes:
                        // close program
                        mainWindow.Close();
                        break;
                    default:
                        // open results directly after program has finished working
                        if (NextViewEvent != null) NextViewEvent();
                        break;
                }
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Each read queries the domain again; there is no cached state.
        /// </summary>
        private bool OverallProgressBarConnecting
        {
            get { return IsOverallProgressBarInConnectingMode(); }
        }

        private bool FileProgressBarConnecting
        {
            get { return IsFileProgressBarInConnectingMode(); }
        }

        private bool FolderProgressBarConnecting
        {
            get { return IsFolderProgressBarInConnectingMode(); }
        }

        /// <summary>
        /// Latest status line: the loading text, then the per-tick package progress, then the final
        /// result.
        /// </summary>
        public string StatusMessage
        {
            get { return m_statusMessage; }
        }

        #endregion
    }
}
