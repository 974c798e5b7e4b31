/*
 * Runs a four-step wizard window over one shared SUTDomainMain: file select, communication
 * settings, module select and loading. It can also run unattended from command-line parameters.
 * The constructor builds the domain, the views and a status timer, then either exits in silent
 * mode or passes App.Parameters to ExecuteStartupCommand. That method can read a sectioned startup
 * file into communication settings, output options and include/exclude rules, load a .vcx package
 * and jump straight to loading. Interactively, NextView advances only when the current step's
 * procedure succeeds, and BackButton_Click steps back, releasing communication or the package on
 * the way. A 100 ms DispatcherTimer keeps the status line and event counters current.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using System.Diagnostics;
using Microsoft.Win32;
using DCTUtils;
using DCTUtils.EventReporting;
using DCTUtils.UIComponents;
using FileHandler;
using SUTDomain;

namespace SUT
{
	public partial class MainWindow : Window, IMRUFilesClient
	{
		/// <summary>
		/// Static routed commands for menu items with no built-in WPF command; each pairs with the
		/// like-named Execute/CanExecute handlers in the command bindings region.
		/// </summary>
		public static RoutedCommand RecentFilesMenuCmd = new RoutedCommand();
		public static RoutedCommand CheckForUpdatesMenuCmd = new RoutedCommand();
		public static RoutedCommand AboutMenuCmd = new RoutedCommand();

		/// <summary>
		/// File kinds that ValidateStartupPath derives from a startup parameter's extension. DAT
		/// and INI name a startup settings file, VCX names a package to put in the file view, and
		/// UNIDENTIFIED makes ExecuteStartupCommand throw.
		/// </summary>
		private enum FileExtension
		{
			DAT = 0,
			VCX = 1,
			INI = 2,
			UNIDENTIFIED = 3
		}

		/// <summary>
		/// Wizard steps in display order. The numeric values matter because BackButton_Click
		/// decrements m_currentView and Window_PreviewDrop compares it with '&gt;'; the values are
		/// also the keys of m_views.
		/// </summary>
		private enum Views
		{
			FILE_SELECT = 0,
			COMMUNICATION_SETTINGS = 1,
			MODULE_SELECT = 2,
			LOADING = 3
		}

		private delegate void UpdateCountersDelegate();
		private delegate void UpdateStatusDelegate();

		/// <summary>
		/// Set when the [output] or [control] section of the startup file says shutdown is yes (or,
		/// in [control], true); read through the Shutdown property.
		/// </summary>
		private bool m_shutdown;
		/// <summary>
		/// Set from the [control] section's force value. When true, CheckUIPreSelections logs a
		/// warning instead of throwing when a disabled or hidden package's Include disagrees with
		/// its UI check state.
		/// </summary>
		private bool m_force;
		/// <summary>
		/// When true, CheckUIPreSelections copies each top-level package's UI default (radio
		/// default or UIChecked) into Include before the include/exclude rules run.
		/// </summary>
		private bool m_useGUIPreSelections;
		private SUTDomainMain m_domain;
		/// <summary>
		/// The view currently shown. ShowChildUIElement sets it, UpdateStatusMessage reads its
		/// status, and the open-file commands are enabled only while it is the SelectFileView.
		/// </summary>
		private UIElement m_currentElement;
		private DispatcherTimer m_statusUpdateTimer;
		private CommunicationSettingsView m_csView;
		private SelectFileView m_fileView;
		private SelectModuleView m_moduleView;
		private LoadingView m_loadingView;
		/// <summary>
		/// Maps each Views value to its view instance; InitializeViews fills it once, after
		/// AddChildrenToMainGrid has created the views.
		/// </summary>
		private Hashtable m_views;
		private Views m_currentView;
		/// <summary>
		/// True when the [control] section lists an exclude line before any include line.
		/// CheckIncludeExclude then runs the exclude rules first, so the include rules that run
		/// afterwards win where both match.
		/// </summary>
		private bool m_ExcludeFirst;
		private MRUManager m_MRUManager;
		/// <summary>
		/// Log file path taken from the startup file; on a failed unattended start the constructor
		/// writes the event log here before exiting.
		/// </summary>
		private string m_outputFile = string.Empty;
		private string m_statusMessage = string.Empty;
		private string m_helpPath = AppDomain.CurrentDomain.BaseDirectory + "Help\\Help.chm";
		/// <summary>
		/// Starts from the logging option; the "debug" startup parameter forces it on and also
		/// switches EventDefinitionManager into debug mode.
		/// </summary>
		private bool m_debug = App.Options.DebugOptions.LogActive;
		/// <summary>
		/// Cleared by the "prod" parameter and by "dlappl" followed by "msa". AutoScan then reports
		/// false, and a startup failure ends the process with code 1 instead of leaving the window
		/// open.
		/// </summary>
		private bool m_UIEnabled = true;
		private List<string[]> m_ExcludeList = new List<string[]>();
		private List<string[]> m_IncludeList = new List<string[]>();

		#region Constructor

		public MainWindow()
		{
			// Hooked before InitializeComponent, so failures while the window is being built are
			// also logged and the session is saved.
			AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

			InitializeComponent();

			// While subscribed, every report from EventStorage pops up a message box;
			// ExecuteStartupCommand unsubscribes in unattended runs so that no dialog blocks the
			// run.
			EventStorage.ReportEvent += new ReportNowEvent(EventStorage_ReportEvent);

			BrandApplication();
			// The views do not exist yet here, so only the language itself is updated; the null
			// checks in UpdateLanguageBindings skip the per-view texts.
			UpdateLanguageBindings();

			m_domain = new SUTDomainMain();

			// A zero option means "not set", so the domain keeps its own value for each of the
			// three sizes unless the option gives a non-zero one.
			if(App.Options.HMIOptions.MaxBlockSize != 0)
			{
				m_domain.CommunicationSettings.HMIMaxBlock = App.Options.HMIOptions.MaxBlockSize;
			}
			if(App.Options.HMIOptions.MaxMessageSize != 0)
			{
				m_domain.CommunicationSettings.HMIMaxMessage = App.Options.HMIOptions.MaxMessageSize;
			}
			if(App.Options.HMIOptions.FileSendBlockSize != 0)
			{
				m_domain.CommunicationSettings.FileSendBlockSize = App.Options.HMIOptions.FileSendBlockSize;
			}

			// A failure of the recent-files manager is logged only as a warning, and window
			// startup carries on.
			try
			{
				m_MRUManager = new MRUManager();
				m_MRUManager.Initialize(this, RecentFilesMenu, null, Registry.CurrentUser, "Software\\" + App.GetCompanyName() + "\\" + App.GetProductName(), MRUManager.InitializationMode.Automatic);
			}
			catch(Exception e)
			{
				EventStorage.AddEvent(new DCTEvent("Failed to start MRU manager." + EventDefinitionManager.FormatException(e.Message), DCTEvent.EventType.WARNING));
			}

			// The order matters. The views must exist before InitializeViews maps them,
			// CheckControls reads m_fileView, and RegisterEventHandlers subscribes to events on
			// the views.
			AddChildrenToMainGrid();
			InitializeViews();
			CheckControls();
			RegisterEventHandlers();
			
			StartStatusTimer();
			
			m_statusMessage = "Ready";

			// Silent mode exits with code 0 right after setup, before any startup parameters are
			// processed.
			if(((App)Application.Current).Silent)
			{
				Environment.Exit(0);
			}
			else
			{
				((App)Application.Current).Splash.Close(new TimeSpan(0)); //Close splash screen

				try
				{
					// Parameters can prefill the file view, switch to unattended mode, or load a
					// package and start loading straight away.
					if(App.Parameters.Count > 0)
					{
						ExecuteStartupCommand(App.Parameters);
					}
				}
				catch(Exception e)
				{
					EventStorage.AddEvent(new DCTEvent("Failed to execute startup parameters. " + e.Message, DCTEvent.EventType.ERROR));

					// Only unattended runs end the process here; in interactive mode the error
					// stays logged and the window remains open. A failure while writing the log is
					// ignored so that exit code 1 is still returned.
					if(!m_UIEnabled)
					{
						if(Outputfile != string.Empty)
						{
							try
							{
								EventStorage.WriteLogFile(true, true, true, Outputfile, Title);
							}
							catch(Exception)
							{
							}
						}

						Environment.Exit(1);
					}
				}
			}
		}

		#endregion

		#region Command bindings

		/// <summary>
		/// The dialog is filtered to .vcx. The chosen file is only placed in the file view and the
		/// recent-files list; the package is loaded later, when Next runs the file-select step.
		/// </summary>
		private void OpenFileMenuExecute(object sender, ExecutedRoutedEventArgs e)
		{
			OpenFileDialog fd = new OpenFileDialog();

			fd.Title = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0045");
			fd.Filter = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0046") + " (.vcx)|*.vcx";
			bool? result = fd.ShowDialog();

			if(result.HasValue && result.Value)
			{
				OpenFile(fd.FileName, false);
			}
		}

		/// <summary>
		/// Enabled only while the file-select view is showing.
		/// </summary>
		private void OpenFileMenuCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			bool enabled = false;

			if(m_currentElement is SelectFileView)
			{
				enabled = true;
			}

			e.CanExecute = enabled;
		}

		private void RecentFilesMenuExecute(object sender, ExecutedRoutedEventArgs e)
		{

		}

		/// <summary>
		/// Same rule as opening a file: recent files can be picked only on the file-select step.
		/// </summary>
		private void RecentFilesMenuCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			bool enabled = false;

			if(m_currentElement is SelectFileView)
			{
				enabled = true;
			}

			e.CanExecute = enabled;
		}

		private void ExitMenuExecute(object sender, ExecutedRoutedEventArgs e)
		{
			this.Close();
		}

		private void ExitMenuCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
            e.CanExecute = true;
		}

		/// <summary>
		/// When the options dialog returns OK, the options file is copied into the session under a
		/// name prefixed with a "yyyy-MM-dd HH-mm-ss" timestamp and a space.
		/// </summary>
		private void OptionsMenuExecute(object sender, ExecutedRoutedEventArgs e)
		{
			OptionsWindow window = new OptionsWindow();
			window.Owner = this;

			bool? result = window.ShowDialog();
			if(result.HasValue && result.Value)
			{
                SUTSession.AddFileToSession(App.OptionsFilepath, DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + " " + Path.GetFileName(App.OptionsFilepath));
            }
		}

		private void OptionsMenuCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		/// <summary>
		/// Shows the help file through the Windows Forms help helper, which is given a newly
		/// created control as its parent.
		/// </summary>
		private void ContentsMenuExecute(object sender, ExecutedRoutedEventArgs e)
		{
			System.Windows.Forms.Help.ShowHelp(new System.Windows.Forms.Control(), m_helpPath);
		}

		private void ContentsMenuCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// The Contents command is disabled whenever Help\Help.chm is absent from the
			// application folder.
			e.CanExecute = File.Exists(m_helpPath);
		}

		private void CheckForUpdatesMenuExecute(object sender, ExecutedRoutedEventArgs e)
		{
			CheckForUpdates(false); //Manually called mode
		}

		private void CheckForUpdatesMenuCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			// The update check cannot be started while the domain is loading.
			e.CanExecute = !m_domain.Loading;
		}

		private void AboutMenuExecute(object sender, ExecutedRoutedEventArgs e)
		{
			AboutBox window = new AboutBox();
			window.Owner = this;

			window.ShowDialog();
		}

		private void AboutMenuCanExecute(object sender, CanExecuteRoutedEventArgs e)
		{
			e.CanExecute = true;
		}

		#endregion

		#region Event handlers

		/// <summary>
		/// Logs the full exception text as an error, saves the current session, and then shows the
		/// text in a message box.
		/// </summary>
		private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			string errMsg = e.ExceptionObject.ToString();

			string message = "Critical error occured! Application will be closed.";
			
			EventStorage.AddEvent(new DCTEvent(message + " " + errMsg, DCTEvent.EventType.ERROR));
			SUTSession.SaveCurrentSession();
            
			MessageBox.Show(errMsg, message);
		}
	
		/// <summary>
		/// A drop is accepted only when nothing is loading and the data is exactly one existing
		/// file whose path contains ".vcx". Marking the event handled stops controls under the
		/// cursor from applying their own drag effects.
		/// </summary>
		private void Window_PreviewDragOver(object sender, DragEventArgs e)
		{
			if(m_domain.Loading)
			{
				e.Effects = DragDropEffects.None;
			}
			else if(GetSingleFile(e) != null && GetSingleFile(e).Contains(".vcx"))
			{
				e.Effects = DragDropEffects.Copy;
			}
			else
			{
				e.Effects = DragDropEffects.None;
			}

			e.Handled = true;
		}

		/// <summary>
		/// Uses BackButton_Click to step back to file select, which closes communication and
		/// releases the package on the way. It then records the dropped file the same way OpenFile
		/// does, without advancing.
		/// </summary>
		private void Window_PreviewDrop(object sender, DragEventArgs e)
		{
			e.Handled = true;
			String filepath = GetSingleFile(e);

			if(filepath.Contains(".vcx"))
			{
				while(m_currentView > Views.FILE_SELECT)
				{
					BackButton_Click(this, null);
				}

				m_MRUManager.AddMRUFile(filepath);
				m_fileView.FileName = filepath;
            }
		}

		/// <summary>
		/// Maps the event's severity to a message box icon; any other type keeps the Error icon.
		/// </summary>
		private void EventStorage_ReportEvent(DCTEvent report)
		{
            MessageBoxImage imageType = MessageBoxImage.Error;
			switch(report.Type)
			{
				case DCTEvent.EventType.ERROR:
					imageType = MessageBoxImage.Error;
					break;
				case DCTEvent.EventType.INFO:
					imageType = MessageBoxImage.Information;
					break;
				case DCTEvent.EventType.WARNING:
					imageType = MessageBoxImage.Warning;
					break;
			}

			CustomMessageBox.Show(Application.Current.MainWindow, report.Message, "Report", MessageBoxButton.OK, imageType);
		}

		/// <summary>
		/// Opens the event report dialog only when events exist; the wait cursor covers only the
		/// construction of the dialog.
		/// </summary>
		private void clickEventReport(object sender, MouseButtonEventArgs e)
		{
			if(EventStorage.Events.Count > 0)
			{
				Cursor = Cursors.Wait;
				Window report = new EventReportingView(Style, null, (XmlDataProvider)this.FindResource("Language"), EventReportingView.EventReportingParent.SUT, Title);
				Cursor = Cursors.Arrow;
				report.Owner = this;
				report.ShowDialog();
			}
		}

		/// <summary>
		/// Fires every 100 ms on the UI thread and refreshes both the status line and the counters.
		/// </summary>
		private void statusUpdateTimer_Tick(object sender, EventArgs e)
		{
			UpdateStatusMessage();
			UpdateEventCounters();
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Runs after the constructor has finished. When automatic update checks are enabled, the
		/// updater is started in silent mode.
		/// </summary>
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			SUTSession.ApplicationName = Title;
			ApplyOptions();

			if(App.Options.GeneralOptions.AutomaticUpdateCheck)
			{
				CheckForUpdates(true);
			}
		}

		/// <summary>
		/// While loading, closing needs confirmation: Cancel keeps the window open, and OK sets
		/// exit code 2 before cleaning up. When nothing is loading, the window cleans up directly.
		/// </summary>
		private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
            if (m_domain.Loading)
			{
				MessageBoxResult result = ConfirmExitMessageBox();
				if(result == MessageBoxResult.Cancel)
				{
					e.Cancel = true;
				}
				else
				{
					App.ExitCode = 2; //User cancelled loading
					CloseApplication();
				}
			}
			else
			{
				CloseApplication();
			}
		}
		
		private void NextButton_Click(object sender, RoutedEventArgs e)
		{
			NextView();
		}

		/// <summary>
		/// Stepping back from MODULE_SELECT closes the communication opened by the settings step;
		/// any other step simply decrements. On reaching FILE_SELECT (for example 1 to 0) the
		/// loaded package is released, so the next Next loads the file again. Window_PreviewDrop
		/// calls this with null arguments, which are not read.
		/// </summary>
		private void BackButton_Click(object sender, RoutedEventArgs e)
		{
			if(m_currentView == Views.MODULE_SELECT)
			{
				m_domain.CloseCommunication();
				m_currentView = Views.COMMUNICATION_SETTINGS;
			}
			else
			{
				m_currentView--;
			}

			if(m_currentView == Views.FILE_SELECT)
			{
				m_domain.ReleaseVCX();
			}

			ShowChildUIElement((UIElement)m_views[m_currentView]);

			CheckControls();
		}

		private void HelpButton_Click(object sender, RoutedEventArgs e)
		{

		}


		/// <summary>
		/// Applies options that need the loaded window: currently only whether the update menu item
		/// is visible.
		/// </summary>
		private void ApplyOptions()
		{
			CheckForUpdatesMenu.Visibility = App.Options.GeneralOptions.CheckForUpdatesVisibility;
		}

		/// <summary>
		/// Builds updater settings from application resources and serializes them to a temporary
		/// XML file, which is registered in App.TemporaryFiles. ToolUpdater.exe, located next to
		/// this assembly, is started with the quoted file path and the language option as
		/// arguments. The silent flag separates automatic checks from menu checks, and any failure
		/// is logged as an error rather than thrown.
		/// </summary>
		private void CheckForUpdates(bool silentCheck)
		{
			try
			{
				ToolUpdater.Settings arguments = new ToolUpdater.Settings();
				arguments.ProcessID = Process.GetCurrentProcess().Id;
				arguments.Name = (string)App.Current.Resources["appName"];
				arguments.Vendor = (string)App.Current.Resources["appVendor"];
				arguments.BrandID = (string)App.Current.Resources["appBrand_ID"];
				arguments.Version = (string)App.Current.Resources["appVersion"];
				arguments.URL = (string)App.Current.Resources["appUpdate_URL"];

				//Path of updatable app
				Uri uri = new Uri(System.Reflection.Assembly.GetExecutingAssembly().GetName().CodeBase);
				// CodeBase is a file URI; LocalPath turns it into a file-system path whose
				// directory is then used to locate the updater.
				arguments.Path = uri.LocalPath;
				arguments.silent = silentCheck;

				//Serialize settings to xml and save to temp file
				string tempXmlFile = Path.GetTempFileName();
				App.TemporaryFiles.Add(tempXmlFile);
				arguments.SerializeToXML(tempXmlFile);

				//Start updater tool with temp file as argument
				Process p = new Process();
				p.StartInfo.Arguments = "\"" + tempXmlFile + "\" " + App.Options.GeneralOptions.Language.ToString();
				p.StartInfo.FileName = Path.GetDirectoryName(arguments.Path) + "\\ToolUpdater.exe";
				p.Start();
			}
			catch(Exception e)
			{
				EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("MAIN26") + EventDefinitionManager.FormatException(e.Message), DCTEvent.EventType.ERROR));
			}
		}
        
        /// <summary>
        /// Records the file in the recent-files list and the file view. It advances the wizard only
        /// when asked; all current callers pass false.
        /// </summary>
        private void OpenFile(string filepath, bool proceedToNextView)
		{
			m_MRUManager.AddMRUFile(filepath);
			m_fileView.FileName = filepath;

			if(proceedToNextView)
			{
				NextView();
			}
		}

		/// <summary>
		/// Public, so the options dialog or other code can re-apply the language. Each view's texts
		/// are updated only once all four views exist. Any failure is rethrown with a
		/// language-specific prefix.
		/// </summary>
		public void UpdateLanguageBindings()
		{
			try
			{
				App.Language.UpdateToCurrentLanguage();

				if(m_fileView != null && m_csView != null && m_moduleView != null && m_loadingView != null)
				{
					m_fileView.SetLanguage();
					m_csView.SetLanguage();
					m_moduleView.SetLanguage();
					m_loadingView.SetLanguage();
				}
			}
			catch(Exception e)
			{
				throw new Exception("Failed to select SUT language. " + e.Message);
			}
		}

        #region Drag n drop
        /// <summary>
        /// Returns a path only when exactly one item was dropped and it is an existing file.
        /// Several items, a folder (File.Exists is false for directories) or non-file data give
        /// null.
        /// </summary>
        private string GetSingleFile(DragEventArgs arguments)
		{
			if(arguments.Data.GetDataPresent(DataFormats.FileDrop, true))
			{
				string[] files = arguments.Data.GetData(DataFormats.FileDrop, true) as string[];
				if(files.Length == 1 && File.Exists(files[0]))
				{
					return files[0];
				}
			}
			return null;
		}
        #endregion

        #endregion

        #region Startup file and startup execution

        /// <summary>
        /// Loads the window icon, the menu images and the status images from the Images folder
        /// under the application base directory. A failure in SetMenuImage propagates out of the
        /// constructor.
        /// </summary>
        private void BrandApplication()
		{
			//Apply images to icon and menu items
			String baseDir = AppDomain.CurrentDomain.BaseDirectory;

			this.Icon = WPFTools.LoadIconFromFile(baseDir + "Images\\logo.ico");
			
			SetMenuImage(OpenFileMenu, baseDir + "Images\\folder.png");
			SetMenuImage(ExitMenu, baseDir + "Images\\remove.png");
			SetMenuImage(OptionsMenu, baseDir + "Images\\options.png");
			SetMenuImage(ContentsMenu, baseDir + "Images\\help.png");

			LogoImage.Source = WPFTools.LoadBitmapImageFromFile(baseDir + "Images\\main_logo.png");
			ErrorImage.Source = WPFTools.LoadBitmapImageFromFile(baseDir + "Images\\msg_error.png");
			WarningImage.Source = WPFTools.LoadBitmapImageFromFile(baseDir + "Images\\msg_warning.png");
			MessageImage.Source = WPFTools.LoadBitmapImageFromFile(baseDir + "Images\\msg_info.png");
		}

		/// <summary>
		/// Gives the menu item a 15x15 image with the shared toolbar image style; any failure is
		/// rethrown with a prefix.
		/// </summary>
		private void SetMenuImage(MenuItem item, string imagefile)
		{
			try
			{
				item.Icon = new Image();
				((Image)item.Icon).Source = DCTUtils.WPFTools.LoadBitmapImageFromFile(imagefile);
				((Image)item.Icon).Height = 15;
				((Image)item.Icon).Width = 15;
				((Image)item.Icon).Style = (Style)Application.Current.Resources["imgToolBarStyle"];
			}
			catch(Exception e)
			{
				throw new Exception("Failed to set menu image. Reason: " + e.Message);
			}
		}

		/// <summary>
		/// Reads the parameters in order and without regard to case. "msa" is valid only after
		/// "dlappl", so "dlappl msa" works but "msa dlappl" throws. "keepmode" is accepted and
		/// ignored. Anything else is treated as a file path: .dat or .ini becomes the startup file
		/// (the last one wins), and .vcx is put into the file view.
		/// </summary>
		private void ExecuteStartupCommand(List<string> parameters)
		{
 			bool prod = false;
			bool downloadApplication = false;
			bool startAutomaticSoftwareUpdate = false;
			string startupFile = string.Empty;

            foreach (string parameter in parameters)
			{
                switch (parameter.ToLower())
				{
					case "keepmode":
						break;
                    case "prod":
						prod = true;
						m_UIEnabled = false;
                        break;
                    case "dlappl":
						downloadApplication = true;
                        break;
                    case "msa":
						if(downloadApplication)
						{
							startAutomaticSoftwareUpdate = true;
							m_UIEnabled = false;
						}
						else
						{
							throw new Exception("Invalid startup parameters. Check syntax.");
						}
                        break;
                    case "debug":
                        EventDefinitionManager.Debug = m_debug = true;
                        break;
                    default:
                        // ValidateStartupPath throws for a parameter with no dot, such as "foo",
                        // and for a known extension whose file does not exist.
                        switch(ValidateStartupPath(parameter))
						{
							case FileExtension.DAT:
								startupFile = AddCurrentDirectory(parameter);
								break;
							case FileExtension.INI:
								startupFile = AddCurrentDirectory(parameter);
								break;
							case FileExtension.VCX:
								OpenFile(AddCurrentDirectory(parameter), false);
								break;
							case FileExtension.UNIDENTIFIED:
								if(startAutomaticSoftwareUpdate)
								{
									// The message differs in msa mode, where the unrecognised
									// parameter is reported as a bad path to the startup file.
									throw new Exception("Invalid path to the startup file.");
								}
								else
								{
									throw new Exception("Unidentified startup parameter detected.");
								}
						}
						break;
                   }
            }

			// Only prod or msa runs are unattended; otherwise the parameters just prefill the
			// wizard. In an unattended run, pop-ups are switched off and a startup file is
			// required. The file's settings are read and communication is created. If the domain
			// then holds a package, the rules are applied, loading starts and the view jumps
			// straight to loading.
			if(startAutomaticSoftwareUpdate || prod)
			{
				EventStorage.ReportEvent -= new ReportNowEvent(EventStorage_ReportEvent);

				if(startupFile.Equals(string.Empty))
				{
					throw new Exception("Path to the startup file missing.");
				}

				GetSettingsFromStartupFile(startupFile);

				if(!m_domain.CreateCommunication(m_debug, m_UIEnabled))
				{
					throw new Exception("Failed to create communication.");
				}

				if (m_domain.VCXObject != null)
				{
					StartLoadingFolders();
					
					MoveDirectlyToView(Views.LOADING);
				}
			}
		}        

        /// <summary>
        /// Only a backslash counts as a path separator. Run from C:\Tools, "setup.dat" becomes
        /// "C:\Tools\setup.dat", while "sub\setup.dat" and "C:\x.dat" are returned unchanged.
        /// </summary>
        private string AddCurrentDirectory(string parameter)
		{
			int index = parameter.IndexOf("\\");

			if(index == -1) //Index -1 means that this is only a file name without path
			{
				string currentdir = Environment.CurrentDirectory;
				parameter = currentdir + "\\" + parameter;

				return parameter;
			}
			else
			{
				return parameter;
			}
		}

		/// <summary>
		/// The text after the last dot is compared without regard to case, so "Pkg.VCX" gives VCX.
		/// Existence is checked only for the three known extensions; an unknown one returns
		/// UNIDENTIFIED without touching the disk.
		/// </summary>
		private FileExtension ValidateStartupPath(string path)
		{
			FileExtension extension = FileExtension.UNIDENTIFIED;
			int index = path.LastIndexOf(".");

			if(index == -1)
			{
				throw new Exception("Invalid file path syntax.");
			}

			string fileExtension = path.Substring(index + 1);

			if(fileExtension.ToLower().Equals("dat"))
			{
				extension = FileExtension.DAT;
			}
			else if(fileExtension.ToLower().Equals("vcx"))
			{
				extension = FileExtension.VCX;
			}
			else if(fileExtension.ToLower().Equals("ini"))
			{
				extension = FileExtension.INI;
			}
			else
			{
				return extension;
			}

			if(!File.Exists(path))
			{
				throw new Exception("File not found from the given location.");
			}

			return extension;
		}

		/// <summary>
		/// Reads an INI-like file. A line containing '[' starts a section named by the text between
		/// the first '[' and the first ']'. A line containing '=' adds a name/value pair, both
		/// lower-cased, to the current section. Sections are keyed in lower case, so a repeated
		/// section name makes Hashtable.Add throw, and a variable before any section throws.
		/// </summary>
		private void GetSettingsFromStartupFile(string path)
		{
			Hashtable variableTable = new Hashtable();
			StartupVariables current = null;						//Current class instance

            StreamReader streamReader = new StreamReader(path);
            string line = string.Empty;
			bool includeFound = false;
			try
			{
				while((line = streamReader.ReadLine()) != null)			//Read next line to line variable until no new lines
				{
					if(line.Contains("["))
					{
						int firstIndex = line.IndexOf("[");			//First or open brace
						int lastIndex = line.IndexOf("]");				//Second or close brace
						string className = line.Substring(firstIndex + 1, lastIndex - firstIndex - 1);
                    
	                    StartupVariables instance = new StartupVariables(className);
						variableTable.Add(className.ToLower(), instance);
						current = instance;
					}
					else if(line.Contains("="))
					{
						int equalsIndex = line.IndexOf("=");

						// Absorbs at most one space on each side of '='. For "port = 3": '=' is at
						// 5 and moves to 4, giving the name "port"; the index then moves to 5,
						// then to 6, so the value is Substring(7), which is "3".
						if(equalsIndex > 0 && line[equalsIndex - 1] == ' ')		//If user has used whitespace characters, adjust the index value
						{
							equalsIndex--;
						}

						string variableName = line.Substring(0, equalsIndex);

						if(line[equalsIndex] == ' ')	//If user has used whitespace characters, adjust the index value
						{
							equalsIndex++;
						}
						if(line.Length > (equalsIndex + 1))
						{
							if(line[equalsIndex + 1] == ' ') //If user has used whitespace characters, adjust the index value
							{
								equalsIndex++;
							}
						}

						string variableValue = line.Substring(equalsIndex + 1);

						if(current == null)
						{
							throw new Exception("Variable " + variableName + " is outside any section of the startup file.");
						}

						current.Add(variableName.ToLower(), variableValue.ToLower());

						// Only the [control] section records rule order: an exclude line seen
						// before any include line sets m_ExcludeFirst.
						if(current.Name.ToLower().Equals("control"))
						{
							if(variableName.ToLower().Equals("include"))
							{
								includeFound = true;
							}
							if(variableName.ToLower().Equals("exclude") && !includeFound)
							{
								m_ExcludeFirst = true;
							}
						}
					}
				}
			}
			finally
			{
				streamReader.Close();
			}

			// The [target] section is required. A value that reads empty counts as absent. Port
			// defaults to COM1, otherwise "COM" plus the value (port=3 gives COM3). Baud defaults
			// to 9600 and otherwise must parse as an int. IP and socket are set only when given.
			StartupVariables target = (StartupVariables)variableTable["target"];
			if(target == null)
			{
				throw new Exception("Section [target] missing from the startup file.");
			}

			if(target.GetVariableValue("port").Equals(string.Empty))
			{
				m_domain.CommunicationSettings.ComPort = "COM1";
			}
			else
			{
				m_domain.CommunicationSettings.ComPort = "COM" + target.GetVariableValue("port");
			}

			if(target.GetVariableValue("baud").Equals(string.Empty))
			{
				m_domain.CommunicationSettings.Baudrate = 9600;
			}
			else
			{
				int baudRate = 0;
				if(!int.TryParse(target.GetVariableValue("baud"), out baudRate))
				{
					throw new Exception("Failed to parse baudrate from the startup file.");
				}

				m_domain.CommunicationSettings.Baudrate = baudRate;
			}

			if(!target.GetVariableValue("ip").Equals(string.Empty))
			{
				m_domain.CommunicationSettings.IP = target.GetVariableValue("ip");
			}

			if(!target.GetVariableValue("socket").Equals(string.Empty))
			{
				int socket = 0;
				if(!int.TryParse(target.GetVariableValue("socket"), out socket))
				{
					throw new Exception("Failed to parse socket from the startup file.");
				}

				m_domain.CommunicationSettings.Socket = socket;
			}

			// [output] sets the log file, shutdown=yes and the package. Without mpackage, the
			// package is the startup file path with its extension replaced by .vcx, so
			// "C:\run\job.dat" gives "C:\run\job.vcx". A missing file or a failed load throws.
			StartupVariables output = (StartupVariables)variableTable["output"];
			if(output != null)
			{
				if(!output.GetVariableValue("outputfile").Equals(string.Empty))
				{
					m_outputFile = output.GetVariableValue("outputfile");
				}
				if(!output.GetVariableValue("shutdown").Equals(string.Empty))
				{
					if(output.GetVariableValue("shutdown").ToString().ToLower() == "yes")
					{
						m_shutdown = true;
					}
				}

				string filepath = string.Empty;
				if(output.GetVariableValue("mpackage").Equals(string.Empty))
				{
					int index = path.LastIndexOf(".");
					filepath = path.Substring(0, index) + ".vcx";

					if(!File.Exists(filepath))
					{
						throw new Exception("File " + filepath + " not found.");
					}
					else if(!m_domain.LoadVCX(filepath))
					{
						throw new Exception("Failed to load file " + filepath + ".");
					}
				}
				else
				{
					filepath = output.GetVariableValue("mpackage");
					
					if(!File.Exists(filepath))
					{
						throw new Exception("File " + filepath + " not found.");
					}
					else if(!m_domain.LoadVCX(filepath))
					{
						throw new Exception("Failed to load file " + filepath + ".");
					}
				}
			}

			// [files] works like [output] but without shutdown. If both sections exist, the
			// package is loaded a second time here and [files] decides the output file.
			StartupVariables files = (StartupVariables)variableTable["files"];
			if(files != null)
			{
				if(!files.GetVariableValue("outputfile").Equals(string.Empty))
				{
					m_outputFile = files.GetVariableValue("outputfile");
				}

				string filepath = string.Empty;
				if(files.GetVariableValue("mpackage").Equals(string.Empty))
				{
					int index = path.LastIndexOf(".");
					filepath = path.Substring(0, index) + ".vcx";

					if(!File.Exists(filepath))
					{
						throw new Exception("File " + filepath + " not found.");
					}
					else if(!m_domain.LoadVCX(filepath))
					{
						throw new Exception("Failed to load file " + filepath + ".");
					}
				}
				else
				{
					filepath = files.GetVariableValue("mpackage");

					if(!File.Exists(filepath))
					{
						throw new Exception("File " + filepath + " not found.");
					}
					else if(!m_domain.LoadVCX(filepath))
					{
						throw new Exception("Failed to load file " + filepath + ".");
					}
				}
			}

			// In [control], shutdown, force and useguipreselections accept yes or true. Values
			// were already lower-cased when read, so the ToLower calls change nothing.
			StartupVariables control = (StartupVariables)variableTable["control"];
			if(control != null)
			{
				if(!control.GetVariableValue("shutdown").Equals(string.Empty))
				{
					if(control.GetVariableValue("shutdown").ToString().ToLower() == "yes")
					{
						m_shutdown = true;
					}
					if(control.GetVariableValue("shutdown").ToString().ToLower() == "true")
					{
						m_shutdown = true;
					}
				}

				if(!control.GetVariableValue("force").Equals(string.Empty))
				{
					if(control.GetVariableValue("force").ToString().ToLower() == "yes")
					{
						m_force = true;
					}
					if(control.GetVariableValue("force").ToString().ToLower() == "true")
					{
						m_force = true;
					}
				}

				if(!control.GetVariableValue("useguipreselections").Equals(string.Empty))
				{
					if(control.GetVariableValue("useguipreselections").ToString().ToLower() == "yes")
					{
						m_useGUIPreSelections = true;
					}
					if(control.GetVariableValue("useguipreselections").ToString().ToLower() == "true")
					{
						m_useGUIPreSelections = true;
					}
				}

				if(!control.GetVariableValue("include").Equals(string.Empty))
				{
					m_IncludeList = new List<string[]>();
					string includeString = control.GetVariableValue("include").Replace(", ", ",").Replace(" ,", ",");
					string[] subStrings = includeString.Split(new char[]{','});
                    for(int i = 0; i < subStrings.Length; i++)
					{
						subStrings[i] = subStrings[i].Replace("\"", "");
						m_IncludeList.Add(subStrings[i].ToLower().Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries));
                    }

					//Sorting the rules in order from longest looking path to shortest
					m_IncludeList.Sort(delegate(string[] arr1, string[] arr2){return arr2.Length.CompareTo(arr1.Length);});
				}

				// Exclude rules are parsed exactly like include rules: trimmed around commas,
				// unquoted, split on '/' or '\' and sorted longest first.
				if(!control.GetVariableValue("exclude").Equals(string.Empty))
				{
					m_ExcludeList = new List<string[]>();
					string excludeString = control.GetVariableValue("exclude").Replace(", ", ",").Replace(" ,", ",");
					string[] subStrings = excludeString.Split(new char[] { ',' });
					for(int i = 0; i < subStrings.Length; i++)
					{
						subStrings[i] = subStrings[i].Replace("\"", "");
						m_ExcludeList.Add(subStrings[i].ToLower().Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries));
					}

					//Sorting the rules in order from longest looking path to shortest
					m_ExcludeList.Sort(delegate(string[] arr1, string[] arr2) { return arr2.Length.CompareTo(arr1.Length); });
				}
			}
		}

		
		/// <summary>
		/// Applies pre-selections and rules to the package tree, then hands the domain its root
		/// folder as the only root to load.
		/// </summary>
		private void StartLoadingFolders()
		{
			List<VCXPackage> rootDirectories = new List<VCXPackage>();

			CheckIncludeExclude(m_domain.VCXObject);
			rootDirectories.Add(m_domain.VCXObject.RootFolder);

			m_domain.LoadVCXFoldersToDrive(rootDirectories);
		}


		/// <summary>
		/// Per rule, a trailing "*" is stripped first. A rule that is just "*" includes the whole
		/// tree. Otherwise every matching package is found, and finding none throws. A rule ending
		/// in "*" includes all descendants of each match but not the match itself; other rules set
		/// Include on the match only.
		/// </summary>
		private void IncludeModules(VCX VCX)
		{
			if(Debug)
			{
				EventStorage.AddEvent(new DCTEvent("Including modules.", DCTEvent.EventType.INFO));
			}

			foreach(string[] rule in m_IncludeList)
			{
				string[] path = RemoveStarFromEnd(rule);
				if(path.Length == 0)
				{
					MarkAllChildModules(VCX.RootFolder, true);
				}
				else
				{
					List<VCXPackage> packages = FindPackages(VCX.RootFolder, path);

					if(packages.Count == 0)
					{
						throw new Exception("Could not find package " + CombinePath(path));
					}

					foreach(VCXPackage package in packages)
					{
						if(RuleAffectsAllChildren(rule))
						{
							MarkAllChildModules(package, true);
						}
						else
						{
							if(Debug)
							{
								EventStorage.AddEvent(new DCTEvent("Module, path: " + package.Path + " included.", DCTEvent.EventType.INFO));
							}

							package.Include = true;
						}
					}
				}
			}
		}

		private void ExcludeModules(VCX VCX)
		{
			if(Debug)
			{
				EventStorage.AddEvent(new DCTEvent("Excluding modules.", DCTEvent.EventType.INFO));
			}

			foreach(string[] rule in m_ExcludeList)
			{
				string[] path = RemoveStarFromEnd(rule);
				if(path.Length == 0)
				{
					MarkAllChildModules(VCX.RootFolder, false);
				}
				else
				{
					List<VCXPackage> packages = FindPackages(VCX.RootFolder, path);
					if(packages.Count == 0)
					{
						throw new Exception("Could not find package " + CombinePath(path));
					}

					foreach(VCXPackage package in packages)
					{
						if(RuleAffectsAllChildren(rule))
						{
							MarkAllChildModules(package, false);
						}
						else
						{
							if(Debug)
							{
								EventStorage.AddEvent(new DCTEvent("Module, path: " + package.Path + " excluded.", DCTEvent.EventType.INFO));
							}

							package.Include = false;
						}
					}
				}
			}
		}

		/// <summary>
		/// Pre-selections run first, then the two rule lists in the order set by m_ExcludeFirst;
		/// the list that runs second overrides the first where both match. Errors are logged and
		/// then rethrown with "throw;", so the original stack is kept for the constructor's
		/// handler.
		/// </summary>
		private void CheckIncludeExclude(VCX VCX)
		{
			try
			{
				CheckUIPreSelections(VCX.RootFolder);
				if(m_ExcludeFirst)
				{
					ExcludeModules(VCX);
					IncludeModules(VCX);
				}
				else
				{
					IncludeModules(VCX);
					ExcludeModules(VCX);
				}
			}
			catch(Exception e)
			{
				EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("SUT_MAIN3") + EventDefinitionManager.FormatException(e.Message), DCTEvent.EventType.ERROR));
				throw;
			}
		}

		/// <summary>
		/// Recurses depth first through child packages only, setting every descendant package to
		/// the given state; elements that are not packages are skipped.
		/// </summary>
		private void MarkAllChildModules(VCXPackage package, bool include)
		{
			foreach(VCXFileSystemElement child in package.Children)
			{
				if(child is VCXPackage)
				{
					((VCXPackage)child).Include = include;
					if(include)
					{
						if(Debug)
						{
							EventStorage.AddEvent(new DCTEvent("Module, path: " + package.Path + " included.", DCTEvent.EventType.INFO));
						}
					}
					else
					{
						if(Debug)
						{
							EventStorage.AddEvent(new DCTEvent("Module, path: " + package.Path + " excluded.", DCTEvent.EventType.INFO));
						}
					}

					MarkAllChildModules((VCXPackage)child, include);
				}
			}
		}

		/// <summary>
		/// Looks only at the root's direct child packages. With pre-selections on, a radio package
		/// is included only if it is the radio default, and other packages follow UIChecked; either
		/// way the whole subtree follows. The consistency check below runs even when pre-selections
		/// are off.
		/// </summary>
		private void CheckUIPreSelections(VCXPackage rootPackage)
		{
			if(m_useGUIPreSelections && Debug)
			{
				EventStorage.AddEvent(new DCTEvent("Checking GUI pre-selections.", DCTEvent.EventType.INFO));
			}

			foreach(VCXFileSystemElement child in rootPackage.Children)
			{
				if(child is VCXPackage)
				{
					VCXPackage package = (VCXPackage)child;

					if(m_useGUIPreSelections)
					{
						if(package.Radio)
						{
							if(package.RadioDefault)
							{
								package.Include = true;
								if(Debug)
								{
									EventStorage.AddEvent(new DCTEvent("Module, path: " + package.Path + " included.", DCTEvent.EventType.INFO));
								}

								MarkAllChildModules(package, true);
							}
							else
							{
								package.Include = false;
								if(Debug)
								{
									EventStorage.AddEvent(new DCTEvent("Module, path: " + package.Path + " excluded.", DCTEvent.EventType.INFO));
								}

								MarkAllChildModules(package, false);
							}
						}
						else
						{
							package.Include = package.UIChecked;
							if(package.UIChecked)
							{
								if(Debug)
								{
									EventStorage.AddEvent(new DCTEvent("Module, path: " + package.Path + " included.", DCTEvent.EventType.INFO));
								}
							}
							else
							{
								if(Debug)
								{
									EventStorage.AddEvent(new DCTEvent("Module, path: " + package.Path + " excluded.", DCTEvent.EventType.INFO));
								}
							}

							MarkAllChildModules(package, package.UIChecked);
						}
					}

					// A disabled or hidden package whose Include disagrees with UIChecked stops
					// the run with an exception, unless force is set, in which case only a warning
					// is logged.
					if(package.Include && !package.UIChecked)
					{
						if(!package.UIEnabled || package.UIHidden)
						{
							if(m_force)
							{
								//We try to continue loading even if the package is included when it should not be visible in UI.
								EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("SUT_MAIN4").Replace("#PATH#", package.Path), DCTEvent.EventType.WARNING));
							}
							else
							{
								throw new Exception("Unchecked package " + package.Path + " was included.");
							}
						}
					}

					if(!package.Include && package.UIChecked)
					{
						if(!package.UIEnabled || package.UIHidden)
						{
							if(m_force)
							{
								//We try to continue loading even if the package is excluded when it should not be visible in UI.
								EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("SUT_MAIN5").Replace("#PATH#", package.Path), DCTEvent.EventType.WARNING));
							}
							else
							{
								throw new Exception("Checked package " + package.Path + " was excluded.");
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Splits the package's Path on '/' or '\', dropping empty segments, and compares it with
		/// the rule. A match is returned without searching below it; otherwise every child package
		/// is searched. For example, ["apps","m*"] can return both "/Apps/Maps" and "/Apps/Music".
		/// </summary>
		private List<VCXPackage> FindPackages(VCXPackage package, string[] path)
		{
			List<VCXPackage> result = new List<VCXPackage>();
			string[] packagePath = package.Path.ToLower().Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);

			if(IsPathsEqual(packagePath, path))
			{
				result.Add(package);
			}
			else
			{
				foreach(VCXFileSystemElement child in package.Children)
				{
					if(child is VCXPackage)
					{
						List<VCXPackage> newList = FindPackages((VCXPackage)child, path);
						result.AddRange(newList);
					}
				}
			}

			return result;
		}

		/// <summary>
		/// The segment counts must be equal. In each rule segment, a '*' cuts the comparison at its
		/// position: "ma*" against "maps" compares "ma" with "ma" and matches. A package segment no
		/// longer than that position is compared whole, so "ma*" matches "ma" but not "m". Text
		/// after the '*' is ignored, so "m*x" matches "maps".
		/// </summary>
		private bool IsPathsEqual(string[] packagePath, string[] searchPath)
		{
			if(searchPath.Length != packagePath.Length)
			{
				return false;
			}

			for(int i = 0; i < searchPath.Length; i++)
			{
				int starIndex = searchPath[i].IndexOf('*');
				string comparePath = searchPath[i];
				string compareToPath = packagePath[i];
				if(starIndex >= 0)
				{
					comparePath = searchPath[i].Remove(starIndex);
					if(packagePath[i].Length > starIndex)
					{
						compareToPath = packagePath[i].Remove(starIndex);
					}
				}

				if(comparePath != compareToPath)
				{
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// True only when the last segment is exactly "*", which marks a rule that applies to every
		/// descendant.
		/// </summary>
		private bool RuleAffectsAllChildren(string[] path)
		{
			if(path.Length > 0 && path[path.Length - 1].Equals("*"))
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Returns a copy without the last segment when it is "*": ["apps","*"] gives ["apps"], and
		/// ["*"] gives an empty array, which callers treat as the whole tree.
		/// </summary>
		private string[] RemoveStarFromEnd(string[] path)
		{
			if(path.Length > 0 && path[path.Length - 1].Equals("*"))
			{
				string[] result = new string[path.Length - 1];
				Array.Copy(path, result, result.Length);
				return result;
			}

			return path;
		}

		/// <summary>
		/// Builds the path shown in error messages. It joins segments with '/' and drops any
		/// segment containing '*', so ["apps","ma*","x"] gives "apps/x".
		/// </summary>
		private string CombinePath(string[] path)
		{
			string result = string.Empty;
			foreach(string folder in path)
			{
				if(!folder.Contains("*"))
				{
					if(result == String.Empty)
					{
						result += folder;
					}
					else
					{
						result = result + "/" + folder;
					}
				}
			}

			return result;
		}

		
		/// <summary>
		/// Jumps to a view without running any step procedures; used to go straight to loading in
		/// unattended runs.
		/// </summary>
		private void MoveDirectlyToView(Views view)
		{
			m_currentView = view;

			ShowChildUIElement((UIElement)m_views[m_currentView]);
			CheckControls();
		}

		private MessageBoxResult ConfirmExitMessageBox()
		{
            return MessageBox.Show(Application.Current.MainWindow, "Loading not completed yet.\nClose Software Update Tool anyway?", "Confirm exit", MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.OK);
		}
       
        /// <summary>
        /// Saves the recent-files list and closes the domain. Failures are logged and do not stop
        /// the window from closing.
        /// </summary>
        private void CloseApplication()
		{
			try
			{
                m_MRUManager.SaveAll();
				m_domain.Close();
			}
			catch(Exception e)
			{
				EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("SUT_MAIN2") + EventDefinitionManager.FormatException(e.Message), DCTEvent.EventType.ERROR));
			}
		}
        #endregion

        #region SUT views 
        /// <summary>
        /// Runs the current step's procedure and stays on the same step if it returns false. Also
        /// reached when the loading or communication view raises NextViewEvent.
        /// </summary>
        private void NextView()
		{
			if(ExecuteViewProcedure())
			{
				SelectNextView();

				ShowChildUIElement((UIElement)m_views[m_currentView]);
				CheckControls();
			}
		}

		/// <summary>
		/// After LOADING the wizard wraps back to FILE_SELECT, closing communication on the way.
		/// </summary>
		private void SelectNextView()
		{
			switch(m_currentView)
			{
				case Views.FILE_SELECT:
					m_currentView = Views.COMMUNICATION_SETTINGS;
					break;
				case Views.COMMUNICATION_SETTINGS:
					m_currentView = Views.MODULE_SELECT;
					break;
				case Views.MODULE_SELECT:
					m_currentView = Views.LOADING;
					break;
				case Views.LOADING:
					m_domain.CloseCommunication();
					m_currentView = Views.FILE_SELECT;
					break;
				default:
					throw new Exception("Unidentified view detected.");
			}
		}

		/// <summary>
		/// File select loads the chosen package. Communication settings copies the port and baud
		/// rate into the domain and opens communication. Module select starts loading the selected
		/// folders, or logs an error when none are given. Loading writes the domain's file name
		/// back into the file box for the step after the wrap.
		/// </summary>
		private bool ExecuteViewProcedure()
		{
			switch(m_currentView)
			{
				case Views.FILE_SELECT:
					return m_domain.LoadVCX(m_fileView.FileName);
				case Views.COMMUNICATION_SETTINGS:
					m_domain.CommunicationSettings.ComPort = m_csView.ComPort;
					m_domain.CommunicationSettings.Baudrate = m_csView.BaudRate;
					return m_domain.CreateCommunication(m_debug, m_UIEnabled);
				case Views.MODULE_SELECT:
					if(m_moduleView.Folders != null)
					{
						m_domain.LoadVCXFoldersToDrive(m_moduleView.Folders);
						return true;
					}
					else
					{
						EventStorage.AddEvent(new DCTEvent(EventDefinitionManager.GetDefinitionText("SUT_MAIN1"), DCTEvent.EventType.ERROR));
						return false;
					}
				case Views.LOADING:
					m_fileView.FileTextBox.Text = m_domain.FileName;
					return true;
				default:
					throw new Exception("Unidentified View detected in ExecuteViewProcedure.");
			}
		}
		

		/// <summary>
		/// Must run after AddChildrenToMainGrid, because the views it maps are created there.
		/// </summary>
		private void InitializeViews()
		{
			m_views = new Hashtable();

			m_views.Add(Views.FILE_SELECT, m_fileView);
			m_views.Add(Views.COMMUNICATION_SETTINGS, m_csView);
			m_views.Add(Views.MODULE_SELECT, m_moduleView);
			m_views.Add(Views.LOADING, m_loadingView);
		}

		/// <summary>
		/// On file select, Next follows the file view's validity and Back is off; both buttons are
		/// off while loading. Public so the views can refresh the buttons.
		/// </summary>
		public void CheckControls()
		{
			switch(m_currentView)
			{
				case Views.FILE_SELECT:
					if(m_fileView != null)
					{
						NextButton.IsEnabled = m_fileView.IsFileValid;
					}
					else
					{
						NextButton.IsEnabled = true;
					}
					BackButton.IsEnabled = false;
					break;
				case Views.COMMUNICATION_SETTINGS:
					NextButton.IsEnabled = true;
					BackButton.IsEnabled = true;
					break;
				case Views.MODULE_SELECT:
					NextButton.IsEnabled = true;
					BackButton.IsEnabled = true;
					break;
				case Views.LOADING:
					NextButton.IsEnabled = false;
					BackButton.IsEnabled = false;
					break;
				default:
					throw new Exception("Unidentified View detected in CheckControls.");
			}
		}
		#endregion

		#region Views and UI
		/// <summary>
		/// A DispatcherTimer raises its ticks on the UI thread, so the handler can update controls
		/// directly; the interval is 100 ms.
		/// </summary>
		private void StartStatusTimer()
		{
			m_statusUpdateTimer = new DispatcherTimer();
			m_statusUpdateTimer.Interval = new TimeSpan(0,0,0,0,100);
			m_statusUpdateTimer.Tick += new EventHandler(statusUpdateTimer_Tick);
			m_statusUpdateTimer.Start();
		}

		/// <summary>
		/// All four views are stacked in the same grid with only the file view visible. The later
		/// three views share m_domain with this window.
		/// </summary>
		private void AddChildrenToMainGrid()
		{
			m_fileView = new SelectFileView();
            m_fileView.Visibility = Visibility.Visible; //Show first only the file select view
            MainGrid.Children.Add(m_fileView);

			m_currentElement = m_fileView;

			m_csView = new CommunicationSettingsView(m_domain);
			m_csView.Visibility = Visibility.Hidden;
			MainGrid.Children.Add(m_csView);

			m_moduleView = new SelectModuleView(m_domain);
			m_moduleView.Visibility = Visibility.Hidden;
			MainGrid.Children.Add(m_moduleView);

			m_loadingView = new LoadingView(m_domain);
			m_loadingView.Visibility = Visibility.Hidden;
			MainGrid.Children.Add(m_loadingView);
		}

		/// <summary>
		/// Hides every child of MainGrid, shows only the matching one, and takes its status message
		/// at once instead of waiting for the next timer tick.
		/// </summary>
		private void ShowChildUIElement(UIElement element)
		{
			m_currentElement = element;

			foreach(UIElement container in MainGrid.Children)
			{
				container.Visibility = Visibility.Hidden;
			}

			foreach(UIElement container in MainGrid.Children)
			{
				if(container.Equals(element))
				{
					container.Visibility = Visibility.Visible;

                    if (container is SelectFileView)
                    {
                        m_statusMessage = ((SelectFileView)container).StatusMessage;
                    }
                    if (container is SelectModuleView)
                    {
                        m_statusMessage = ((SelectModuleView)container).StatusMessage;
                    }
                    if (container is CommunicationSettingsView)
                    {
                        m_statusMessage = ((CommunicationSettingsView)container).StatusMessage;
                    }
                    if (container is LoadingView)
                    {
                        m_statusMessage = ((LoadingView)container).StatusMessage;
                    }
                }
			}
		}

		/// <summary>
		/// The loading and communication views can advance the wizard themselves by raising
		/// NextViewEvent.
		/// </summary>
		private void RegisterEventHandlers()
		{
			m_loadingView.NextViewEvent += new NextViewSelect(NextView);
			m_csView.NextViewEvent += new NextViewSelect(NextView);
		}

		/// <summary>
		/// Takes the status of the current view on every tick. If the current element is none of
		/// the four views, the last message stays, including one set through the StatusMessage
		/// property.
		/// </summary>
		private void UpdateStatusMessage()
		{
			foreach(UIElement container in MainGrid.Children)
			{
				if(container.Equals(m_currentElement))
				{
					if (container is SelectFileView)
					{
						m_statusMessage = ((SelectFileView)container).StatusMessage;
					}
					if (container is SelectModuleView)
					{
						m_statusMessage = ((SelectModuleView)container).StatusMessage;
					}
					if (container is CommunicationSettingsView)
					{
						m_statusMessage = ((CommunicationSettingsView)container).StatusMessage;
					}
					if (container is LoadingView)
					{
						m_statusMessage = ((LoadingView)container).StatusMessage;
					}
				}
			}

			InfoTextBlock.Text = m_statusMessage;
		}        
        
        /// <summary>
        /// Copies EventStorage's error, warning and info counts into the status bar.
        /// </summary>
        private void UpdateEventCounters()
		{
			ErrorCountTextBlock.Text = EventStorage.ErrorCount.ToString();
			WarningCounterTextBlock.Text = EventStorage.WarningCount.ToString();
			MessageCounterTextBlock.Text = EventStorage.InfoCount.ToString();
        }

        #endregion

        #region Interface implementations

        /// <summary>
        /// Callback for the recent-files list; it only fills the file view. Failures are rethrown
        /// with a prefix.
        /// </summary>
        public void OpenMRUFile(string filename)
		{
            try
			{
                OpenFile(filename, false);
			}
			catch(Exception e)
			{
				throw new Exception("Failed to open MRU file. " + e.Message);
			}
		}

		/// <summary>
		/// Opening projects is not supported, so this always throws.
		/// </summary>
		public void OpenMRUProject(string filename)
		{
			throw new Exception("Failed to open MRU project. Opening projects is not supported.");
		}

		#endregion

		#region Properties

		public SUTDomainMain Domain
		{
			get { return m_domain; }
		}
        
        /// <summary>
        /// Write-only. On the next tick, UpdateStatusMessage replaces the value with the active
        /// view's own status whenever that view is one of the four.
        /// </summary>
        public string StatusMessage
		{
			set { m_statusMessage = value; }
		}

		public bool Shutdown
		{
			get { return m_shutdown; }
		}

		public string Outputfile
		{
			get { return m_outputFile; }
		}

		public bool Debug
		{
			get { return m_debug; }
		}

		/// <summary>
		/// Returns false in unattended runs whatever the option says; otherwise it follows the
		/// AutoScan option.
		/// </summary>
		public bool AutoScan
		{
			get
			{
				if(!m_UIEnabled)
				{
					//This is a special case when SUT is started with startup parameters.
					return false;
				}

				return App.Options.GeneralOptions.AutoScan;
			}
		}

		public bool AutoClose
		{
			get
			{
                return App.Options.GeneralOptions.AutoClose;
			}
		}

		/// <summary>
		/// Null hides the text block. Otherwise the text is a localized heading, a line break, then
		/// comma-separated drive type, drive name, brand and connection type. Port and device are
		/// appended only for COM_PORT or USB, so NONE shows the type alone.
		/// </summary>
		public DeviceScan.TargetDevice Target
		{
			set
			{
				if(value == null)
				{
					StatusMessageTextBlock.Visibility = Visibility.Hidden;
					return;
				}

				StatusMessageTextBlock.Text = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0033");
				StatusMessageTextBlock.Text = StatusMessageTextBlock.Text + Environment.NewLine; //New line
				StatusMessageTextBlock.Text = StatusMessageTextBlock.Text + App.Language.GetValueFromLanguageFileByID("lang_text_sut_0034") + " "  + value.DriveType;
				StatusMessageTextBlock.Text = StatusMessageTextBlock.Text + ", ";
				StatusMessageTextBlock.Text = StatusMessageTextBlock.Text + App.Language.GetValueFromLanguageFileByID("lang_text_sut_0035") + " " + value.DriveName;
				StatusMessageTextBlock.Text = StatusMessageTextBlock.Text + ", ";
				StatusMessageTextBlock.Text = StatusMessageTextBlock.Text + App.Language.GetValueFromLanguageFileByID("lang_text_sut_0036")  + " " + value.Brand;
				StatusMessageTextBlock.Text = StatusMessageTextBlock.Text + ", ";
				StatusMessageTextBlock.Text = StatusMessageTextBlock.Text + App.Language.GetValueFromLanguageFileByID("lang_text_sut_0037") + " " + value.Connection.Type.ToString();
				if(value.Connection.Type != DeviceScan.Connection.ConnectionType.NONE)
				{
					StatusMessageTextBlock.Text = StatusMessageTextBlock.Text + ", ";
					if(value.Connection.Type == DeviceScan.Connection.ConnectionType.COM_PORT)
					{
						StatusMessageTextBlock.Text = StatusMessageTextBlock.Text + App.Language.GetValueFromLanguageFileByID("lang_text_sut_0038") + " " + value.Connection.Port;
						StatusMessageTextBlock.Text = StatusMessageTextBlock.Text + ", ";
						StatusMessageTextBlock.Text = StatusMessageTextBlock.Text + App.Language.GetValueFromLanguageFileByID("lang_text_sut_0040") + " " + value.Connection.Device;
					}
					else if(value.Connection.Type == DeviceScan.Connection.ConnectionType.USB)
					{
						StatusMessageTextBlock.Text = StatusMessageTextBlock.Text + App.Language.GetValueFromLanguageFileByID("lang_text_sut_0039") + " " + value.Connection.Port;
						StatusMessageTextBlock.Text = StatusMessageTextBlock.Text + ", ";
						StatusMessageTextBlock.Text = StatusMessageTextBlock.Text + App.Language.GetValueFromLanguageFileByID("lang_text_sut_0041") + " " + value.Connection.Device;
					}
				}

				StatusMessageTextBlock.Visibility = Visibility.Visible;
			}
		}
		#endregion
	}
}
