using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using CommInterfaces;
using HMI;
using Serial;

namespace SUT
{
    /// <summary>
    /// View of the communication settings: a serial port and baud rate, or an IP address and socket.
    /// </summary>
    /// <remarks>
    /// MainWindow takes ComPort and BaudRate into the domain's CommunicationSettings when Next is pressed; the view keeps the
    /// domain's IP and Socket up to date itself, an empty IP meaning the serial port (SUTDomainMain.CreateCommunication).
    /// The port and baud rate start from App.Options.CommOptions and are kept there. With the auto detect option
    /// (MainWindow.AutoScan) the view looks for the drive on the serial ports each time it is shown for a newly opened VCX
    /// file; a drive that answers the HMI identification is shown through MainWindow.Target, its port selected and the next
    /// view opened. The Auto detect button looks the same way without moving on.
    /// </remarks>
    public partial class CommunicationSettingsView : UserControl
    {
        #region Fields

        /// <summary>
        /// This event is raised only by ScanFinished, when a scan started with moveOn finds a
        /// drive.
        /// </summary>
        public event NextViewSelect NextViewEvent;

        /// <summary>
        /// Time a port is given to go online (the drive answers HMI null frames).
        /// </summary>
        private const int m_onlineTimeout = 2000;

        private SUTDomain.SUTDomainMain m_domain;
        private string m_statusMessage = "Select communication settings.";
        private bool m_initialized;
        /// <summary>
        /// This holds the VCX object the last automatic scan was started for. The object is
        /// compared by reference to tell a newly opened file.
        /// </summary>
        private FileHandler.VCX m_scannedVCX;
        private bool m_scanning;
        /// <summary>
        /// The flag is volatile because the UI thread sets it and the scan thread polls it between
        /// ports and while waiting to go online.
        /// </summary>
        private volatile bool m_cancelScan;

        #endregion

        #region Constructor

        public CommunicationSettingsView(SUTDomain.SUTDomainMain domain)
        {
            InitializeComponent();
            m_domain = domain;
            SetLanguage();

            foreach (int baudRate in m_domain.CommunicationSettings.GetAvailableBaudrates())
            {
                BaudRateComboBox.Items.Add(baudRate);
            }
            // A stored rate that is not in the list leaves SelectedIndex at -1, and the first rate
            // is taken instead.
            BaudRateComboBox.SelectedItem = App.Options.CommOptions.BaudRate;
            if (BaudRateComboBox.SelectedIndex < 0 && BaudRateComboBox.Items.Count > 0)
            {
                BaudRateComboBox.SelectedIndex = 0;
            }
            // m_initialized is still false here, so a fallback to the first port does not
            // overwrite the port in the options.
            FillPorts(App.Options.CommOptions.ComPort);

            IPTextBox.Text = m_domain.CommunicationSettings.IP;
            SocketTextBox.Text = m_domain.CommunicationSettings.Socket.ToString();
            if (m_domain.CommunicationSettings.IP != string.Empty)
            {
                TcpIpRadioButton.IsChecked = true;
            }
            else
            {
                SerialRadioButton.IsChecked = true;
            }

            // This is set last. The selections made above raise Checked, TextChanged and
            // SelectionChanged, and those handlers must not write back into the domain or the
            // options yet.
            m_initialized = true;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Sets controls text to current language.
        /// </summary>
        public void SetLanguage()
        {
            // The status text follows the scan state, so a language change during a scan keeps the
            // searching text.
            m_statusMessage = App.Language.GetValueFromLanguageFileByID(m_scanning ? "lang_text_sut_0010" : "lang_text_sut_0001"); // "Select communication settings."
            ConnectionGroupBox.Header = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0002"); // "Connection"
            SerialRadioButton.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0003"); // "Serial port"
            PortLabel.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0004"); // "Port:"
            BaudRateLabel.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0005"); // "Baud rate:"
            TcpIpRadioButton.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0006"); // "TCP/IP"
            IPLabel.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0007"); // "IP address:"
            SocketLabel.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0008"); // "Socket:"
            AutoDetectButton.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0009"); // "Auto detect"
            RefreshButton.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0012"); // "Refresh"
        }

        #endregion

        #region Private methods

        /// <summary>
        /// Lists the serial ports by their friendly names and selects the given port (the first one when it is not there).
        /// </summary>
        private void FillPorts(string portName)
        {
            PortComboBox.Items.Clear();
            foreach (string friendlyName in m_domain.CommunicationSettings.GetSerialPortFriendlyNames())
            {
                PortComboBox.Items.Add(friendlyName);
            }

            // An unknown or empty port name matches no friendly name, so the first port is
            // selected.
            PortComboBox.SelectedItem = m_domain.CommunicationSettings.GetSerialPortFriendlyName(portName);
            if (PortComboBox.SelectedIndex < 0 && PortComboBox.Items.Count > 0)
            {
                PortComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Hands the IP address and socket to the domain when TCP/IP is chosen, an empty IP address otherwise.
        /// </summary>
        private void UpdateConnection()
        {
            if (TcpIpRadioButton.IsChecked == true)
            {
                int socket = 0;
                // Text that does not parse, such as "abc" or an empty box, gives socket 0.
                int.TryParse(SocketTextBox.Text.Trim(), out socket);

                m_domain.CommunicationSettings.IP = IPTextBox.Text.Trim();
                m_domain.CommunicationSettings.Socket = socket;
            }
            else
            {
                // The domain takes an empty IP to mean the serial port.
                m_domain.CommunicationSettings.IP = string.Empty;
            }
        }

        /// <summary>
        /// Looks for the drive on the serial ports in the background.
        /// </summary>
        /// <param name="moveOn">Open the next view when the drive is found.</param>
        private void StartScan(bool moveOn)
        {
            // Only one scan runs at a time. A request made during a scan is dropped, not queued.
            if (m_scanning)
            {
                return;
            }

            m_scanning = true;
            m_cancelScan = false;
            m_statusMessage = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0010"); // "Searching..."
            AutoDetectButton.IsEnabled = false;
            ((MainWindow)Application.Current.MainWindow).Target = null;

            // The port names and baud rate are read on the UI thread. The scan thread touches no
            // controls.
            string[] portNames = m_domain.CommunicationSettings.GetSerialPortNames();
            int baudRate = BaudRate;

            Thread scanThread = new Thread(delegate()
            {
                DeviceScan.TargetDevice target = null;
                // Ports are tried in order, and the first one that identifies a drive wins.
                foreach (string portName in portNames)
                {
                    if (m_cancelScan)
                    {
                        break;
                    }

                    target = Identify(portName, baudRate);
                    if (target != null)
                    {
                        break;
                    }
                }

                // ScanFinished always runs, cancelled or not, and on the UI thread, so m_scanning
                // is reset and the button enabled again.
                Dispatcher.BeginInvoke(new Action(delegate() { ScanFinished(target, moveOn); }));
            });
            // As a background thread the scan does not keep the process alive at exit.
            scanThread.IsBackground = true;
            scanThread.Start();
        }

        /// <summary>
        /// Asks for the drive's identification over HMI on one serial port.
        /// </summary>
        /// <returns>the drive, or null when none answers there</returns>
        private DeviceScan.TargetDevice Identify(string portName, int baudRate)
        {
            SerialPortSettings settings = new SerialPortSettings();
            settings.PortName = portName;
            settings.BaudRate = baudRate;

            HMIMain hmi = null;
            try
            {
                hmi = new HMIMain(new SerialComm(settings));

                // Polling every 10 ms against 2000 ms gives about 200 checks before the port is
                // given up.
                int start = Environment.TickCount;
                while (hmi.GetMode() != CommunicationModes.Online)
                {
                    // Checking for cancel here lets a hidden view stop the wait within about 10
                    // ms.
                    if (m_cancelScan || Environment.TickCount - start > m_onlineTimeout)
                    {
                        return null;
                    }
                    Thread.Sleep(10);
                }

                DeviceScan.IdentificationChecker checker = new DeviceScan.IdentificationChecker(hmi);
                DeviceScan.IdentificationStructure id;
                // A port that goes online but fails identification counts as no drive, and the
                // next port is tried.
                if (!checker.CheckIdentification(out id))
                {
                    return null;
                }

                DeviceScan.TargetDevice target = new DeviceScan.TargetDevice();
                target.DriveType = id.DeviceType.ToString();
                target.DriveName = checker.GetAsString(id.WelvoviaCode);
                target.Connection = new DeviceScan.Connection();
                target.Connection.Type = DeviceScan.Connection.ConnectionType.COM_PORT;
                target.Connection.Port = portName;
                target.Connection.Device = m_domain.CommunicationSettings.GetSerialPortFriendlyName(portName);
                return target;
            }
            catch (Exception)
            {
                // The port cannot be opened (missing or in use): no drive there
                return null;
            }
            finally
            {
                // The port is closed on every path, early returns included, so it is free again
                // for the real connection.
                if (hmi != null)
                {
                    hmi.Close();
                }
            }
        }

        /// <summary>
        /// Shows the result of a scan (on the UI thread).
        /// </summary>
        private void ScanFinished(DeviceScan.TargetDevice target, bool moveOn)
        {
            // The flag is reset before the cancel check, so a new scan can start even after a
            // cancelled one.
            m_scanning = false;
            AutoDetectButton.IsEnabled = true;
            m_statusMessage = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0001"); // "Select communication settings."

            // A cancelled scan's result is thrown away, and Target stays null.
            if (m_cancelScan)
            {
                // The view was left meanwhile; shown again for a newly opened VCX file, it scans for that one now
                if (IsVisible && ((MainWindow)Application.Current.MainWindow).AutoScan && m_domain.VCXObject != m_scannedVCX)
                {
                    m_scannedVCX = m_domain.VCXObject;
                    StartScan(true);
                }
                return;
            }

            ((MainWindow)Application.Current.MainWindow).Target = target;
            if (target == null)
            {
                m_statusMessage = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0011"); // "No target device found."
                return;
            }

            // Checking Serial raises Checked, and UpdateConnection then clears the domain's IP.
            SerialRadioButton.IsChecked = true;
            // m_initialized is true by now, so selecting the found port also stores it in the
            // options.
            FillPorts(target.Connection.Port);

            if (moveOn && NextViewEvent != null)
            {
                NextViewEvent();
            }
        }

        #endregion

        #region Event handlers

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                // Ports may have come or gone (USB adapters)
                FillPorts(ComPort != string.Empty ? ComPort : App.Options.CommOptions.ComPort);

                // Scan once for each newly opened VCX file: coming back from the module view does not scan again;
                // while the scan of an earlier file still ends, ScanFinished starts it
                if (((MainWindow)Application.Current.MainWindow).AutoScan && m_domain.VCXObject != m_scannedVCX && !m_scanning)
                {
                    m_scannedVCX = m_domain.VCXObject;
                    StartScan(true);
                }
            }
            else
            {
                // The running scan stops at its next check of the flag.
                m_cancelScan = true;
            }
        }

        private void ConnectionType_Checked(object sender, RoutedEventArgs e)
        {
            if (m_initialized)
            {
                UpdateConnection();
            }
        }

        private void TcpIp_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (m_initialized)
            {
                UpdateConnection();
            }
        }

        private void PortComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_initialized && PortComboBox.SelectedItem != null)
            {
                // The chosen port is kept in the options for the next start.
                App.Options.CommOptions.ComPort = ComPort;
            }
        }

        private void BaudRateComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (m_initialized && BaudRateComboBox.SelectedItem != null)
            {
                App.Options.CommOptions.BaudRate = BaudRate;
            }
        }

        private void RefreshButton_Click(object sender, RoutedEventArgs e)
        {
            FillPorts(ComPort);
        }

        private void AutoDetectButton_Click(object sender, RoutedEventArgs e)
        {
            StartScan(false);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Name of the selected serial port (e.g. "COM1"); empty when there is none.
        /// </summary>
        public string ComPort
        {
            get
            {
                if (PortComboBox.SelectedItem == null)
                {
                    return string.Empty;
                }

                // The friendly name shown in the list is mapped back to the port name the
                // connection needs.
                return m_domain.CommunicationSettings.GetSerialPortName((string)PortComboBox.SelectedItem);
            }
        }

        /// <summary>
        /// Selected baud rate.
        /// </summary>
        public int BaudRate
        {
            get
            {
                if (BaudRateComboBox.SelectedItem == null)
                {
                    // With nothing selected, the rate from the options is used.
                    return App.Options.CommOptions.BaudRate;
                }

                return (int)BaudRateComboBox.SelectedItem;
            }
        }

        public string StatusMessage
        {
            get { return m_statusMessage; }
        }

        #endregion
    }
}
