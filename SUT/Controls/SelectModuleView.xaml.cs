/*
 * Shows the packages of the domain's loaded VCX file as selectable list items and reports which
 * ones are selected. The list is rebuilt from m_domain.VCXObject each time the view becomes
 * visible, so earlier selections are discarded. ModuleListItem links items in two ways. Radio
 * items with the same RadioGroupNumber deselect one another through the RadioItemSelected event.
 * Items built from consecutive UIOption packages are chained through Optional, so a selection
 * change to one spreads along the chain. Folders returns the packages of the selected items, in
 * list order.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using FileHandler;
using SUTDomain;
using System.ComponentModel;
using System.IO;

namespace SUT
{
    public partial class SelectModuleView : UserControl
    {
        string m_statusMessage = "Select modules.";
        /// <summary>
        /// Set as ModuleListView's ItemsSource in the constructor, so Clear and Add in FillItems
        /// update the list on screen.
        /// </summary>
        ObservableCollection<ModuleListItem> m_listModules;
        SUTDomain.SUTDomainMain m_domain;

        public SelectModuleView(SUTDomain.SUTDomainMain domain)
        {
            InitializeComponent();
            SetLanguage();

            m_domain = domain;

            // Create observable collection
            m_listModules = new ObservableCollection<ModuleListItem>();
            this.ModuleListView.ItemsSource = m_listModules;
        }

        /// <summary>
        /// Sets controls text to current language.
        /// </summary>
        public void SetLanguage()
        {
            m_statusMessage = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0020");
            ((GridView)(this.ModuleListView.View)).Columns[1].Header = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0021");
        }

        /// <summary>
        /// Fills the module list from the packages of the loaded VCX file.
        /// </summary>
        private void FillItems()
        {
            // Clear item list
            m_listModules.Clear();

            // With no VCX object loaded, the list stays empty.
            if (m_domain.VCXObject != null)
            {
                // Add each module and its options as ModuleListItems to the observable collection
                VCXFileSystemElement rootFolder = m_domain.VCXObject.RootFolder;

                // Find the files for info moudle
                foreach (VCXFileSystemElement element in rootFolder.Children)
                {
                    // If the root folder has at least one file directly inside it, the root itself
                    // is added once as the first item, with no linked option.
                    if (element is VCXFile)
                    {
                        m_listModules.Add(new ModuleListItem((VCXPackage)rootFolder, null));
                        break;
                    }
                }

                // These track a run of consecutive UIOption packages: lastRadio is the run's first
                // item and lastOption its latest. Example with children P1 and P2 (UIOption)
                // followed by P3 (not): P2 links to P1, P3 links to P2, and P1 is then given P3,
                // which closes the cycle P1 to P3 to P2 to P1. If the children end inside a run,
                // the run's first item keeps no link.
                ModuleListItem lastOption = null;
                ModuleListItem lastRadio = null;
                ModuleListItem option = null;
                foreach (VCXFileSystemElement element in rootFolder.Children)
                {
                    if (element is VCXPackage)
                    {
                        // The link is passed to the constructor, so the initial Selected value the
                        // constructor sets is already pushed to the previous item of the run.
                        option = new ModuleListItem((VCXPackage)element, lastOption);

                        if (((VCXPackage)element).UIOption)
                        {
                            if (lastRadio == null)
                            {
                                lastRadio = option;
                            }

                            lastOption = option;

                        }
                        else
                        {
                            if (lastRadio != null)
                            {
                                // Closes the run: its first item now points at the non-option
                                // package that follows it.
                                lastRadio.Optional = option;
                            }
                            lastRadio = null;
                            lastOption = null;
                        }

                        m_listModules.Add(option);
                    }
                }
            }

            // Handlers are attached only after every item exists, so selections made inside the
            // ModuleListItem constructors do not deselect radio peers.
            foreach (ModuleListItem item in m_listModules)
            {
                item.RadioItemSelected += new ModuleListItem.RadioItemSelectedEventHandler(item_RadioItemSelected);
            }
        }

        /// <summary>
        /// Deselects every other radio item in the clicked item's group. Setting Selected to false
        /// never raises RadioItemSelected, so this does not recurse, but the false value still runs
        /// along each deselected item's Optional links.
        /// </summary>
        private void item_RadioItemSelected(ModuleListItem item)
        {
            foreach (ModuleListItem otherItem in m_listModules)
            {
                if (otherItem != item && otherItem.Radio == true && item.RadioGroupNumber == otherItem.RadioGroupNumber)
                {
                    otherItem.Selected = false;
                }
            }
        }

        /// <summary>
        /// Cut the file name from file path.
        /// </summary>
        /// <param name="path">File path</param>
        private string GetFileNameFromPath(string path)
        {
            string filename = String.Empty;

            // Remove path, only file name needed
            int fileStart = path.LastIndexOf("\\") + 1;
            filename = path.Substring(fileStart, path.Length - fileStart);

            return filename;
        }

        private List<VCXPackage> GetFolders()
        {
            List<VCXPackage> folders = new List<VCXPackage>();

            foreach (ModuleListItem item in m_listModules)
            {
                if (item.Selected)
                {
                    folders.Add(item.VCXFolder);
                }
            }

            // Callers get null, not an empty list, when nothing is selected.
            if (folders.Count > 0)
            {
                return folders;
            }
            else
            {
                return null;
            }
        }
        #region "Validation"

        /// <summary>
        /// Status message of the view.
        /// </summary>
        public string StatusMessage
        {
            get
            {
                return m_statusMessage;
            }
        }

        /// <summary>
        /// Rebuilt from the current selections on every read.
        /// </summary>
        public List<VCXPackage> Folders
        {
            get
            {
                return GetFolders();
            }
        }

        #endregion

        #region "Events"

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.Visibility == System.Windows.Visibility.Visible)
            {
                FillItems();
            }
        }

        private void SelectAllModules(object sender, EventArgs e)
        {
            // Select all upload classes
            try
            {
                // Items holds the same ModuleListItem objects as m_listModules. SetSelected skips
                // disabled, radio and hidden items, so only visible check-box items change
                // directly, though their Optional links can still change other items.
                foreach (ModuleListItem item in this.ModuleListView.Items)
                {
                    item.SetSelected(true);
                }

                // Refresh makes the view read the items again after the bulk change.
                this.ModuleListView.Items.Refresh();
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to select all upload classes. " + ex.Message);
            }
        }

        private void DeselectAllModules(object sender, EventArgs e)
        {
            // Deselect all upload classes
            try
            {
                foreach (ModuleListItem item in this.ModuleListView.Items)
                {
                    item.SetSelected(false);
                }

                this.ModuleListView.Items.Refresh();
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to deselect all upload classes. " + ex.Message);
            }
        }
        #endregion
    }

    #region "ModuleListItem"

    /// <summary>
    /// View item for Modules list.
    /// </summary>
    public class ModuleListItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Raised by the Selected setter when a radio item becomes selected; SelectModuleView uses
        /// it to clear the rest of that item's group.
        /// </summary>
        public delegate void RadioItemSelectedEventHandler(ModuleListItem item);
        public event RadioItemSelectedEventHandler RadioItemSelected;

        VCXPackage m_VCXFolder;
        private bool m_enabled = true;
        private bool m_selected = false;
        private bool m_radio = false;
        private int m_radioGroupNumber;
        /// <summary>
        /// Hidden (not Collapsed) is stored for UIHidden packages and passed to whichever of the
        /// radio button or check box is shown.
        /// </summary>
        System.Windows.Visibility m_visibility = System.Windows.Visibility.Visible;

        string m_name = String.Empty;
        string m_path = string.Empty;
        /// <summary>
        /// Next item in a linked chain; Selected changes are pushed to it.
        /// </summary>
        ModuleListItem m_option = null;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="folder">Package in VCX file</param>
        /// <param name="option">Linked option item</param>
        public ModuleListItem(VCXPackage folder, ModuleListItem option)
        {
            this.m_VCXFolder = folder;
            m_option = option;
            // Order matters here. Radio items take Selected only from RadioDefault. Check-box
            // items take UIChecked first, and RadioDefault can then force true: UIChecked false
            // with RadioDefault true ends selected.
            Enabled = folder.UIEnabled;

            if (folder.Radio)
            {
                m_radio = true;
                m_radioGroupNumber = folder.RadioGroupNumber;
            }
            else
            {
                Selected = folder.UIChecked;
            }

            if (folder.RadioDefault)
            {
                Selected = true;
            }

            if (folder.UIHidden)
            {
                this.m_visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Get module path.
        /// </summary>
        /// <returns>Module path</returns>
        private string GetModulePath()
        {
            // Returns the PathOnDrive of the first file directly inside the package, or an empty
            // string when the package has none.
            string path = String.Empty;

            // Get path from first file
            foreach (VCXFileSystemElement element in m_VCXFolder.Children)
            {
                if (element is VCXFile)
                {
                    path = ((VCXFile)element).PathOnDrive;
                    break;
                }
            }

            return path;
        }

        private void SetModulePath(string value)
        {
        }

        public bool Selected
        {
            get { return m_selected; }
            set
            {
                // The field is set before propagating, so in a cycle such as P1 to P3 to P2 to P1
                // the walk stops at the first item whose value already matches.
                m_selected = value;
                if (m_selected && m_radio && RadioItemSelected != null)
                {
                    RadioItemSelected(this);
                }

                if (m_option != null)
                {
                    if (m_option.Selected != value)
                    {
                        m_option.Selected = value;
                    }

                }
                // Enabled is announced as well because its own setter raises no notification.
                NotifyChanged("Selected");
                NotifyChanged("Enabled");
            }
        }

        public int RadioGroupNumber
        {
            get { return m_radioGroupNumber; }
        }

        public void SetSelected(bool value)
        {
            // Bulk select and deselect go through this method and leave disabled, radio and hidden
            // items unchanged; direct assignments to Selected are not filtered.
            if (m_enabled && !m_radio && this.m_visibility == System.Windows.Visibility.Visible)
            {
                Selected = value;
            }
        }

        /// <summary>
        /// Exactly one of RadioVisibility and CheckBoxVisibility carries the item's visibility; the
        /// other is Collapsed.
        /// </summary>
        public System.Windows.Visibility RadioVisibility
        {
            get
            {
                if (m_radio)
                {
                    return this.m_visibility;
                }
                else
                {
                    return System.Windows.Visibility.Collapsed;
                }
            }
        }

        public System.Windows.Visibility CheckBoxVisibility
        {
            get
            {
                if (!m_radio)
                {
                    return this.m_visibility;
                }
                else
                {
                    return System.Windows.Visibility.Collapsed;
                }
            }
        }

        public bool Enabled
        {
            get
            {
                return m_enabled;
            }
            set
            {
                m_enabled = value;
            }
        }

        public string PackageName
        {
            get
            {
                return m_VCXFolder.ContentFile.PackageName;
            }
        }

        public bool Radio
        {
            get { return m_radio; }
        }

        public string ModulePath
        {
            get { return GetModulePath(); }
        }

        public VCXPackage VCXFolder
        {
            get { return m_VCXFolder; }
        }

        public ModuleListItem Optional
        {
            get { return m_option; }
            set { m_option = value; }
        }

        #region "INotifyPropertyChanged"

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }
        #endregion
    }

    #endregion
}
