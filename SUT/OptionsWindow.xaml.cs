/*
 * Edits App.Options.GeneralOptions through two-way bindings and lets the user keep or undo the
 * edits. The constructor calls app.SaveOptions before binding anything. Window_Closing calls
 * app.LoadOptions unless OK has cleared m_userCanceled, so closing any other way restores the
 * state stored at opening. A language choice is written to GeneralOptions.Language at once, but
 * MainWindow refreshes its language bindings only when OK is pressed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Controls;
using SUT.Settings;
using System.IO;

namespace SUT
{
    /// <summary>
    /// Window for the application options.
    /// </summary>
    public partial class OptionsWindow : Window
    {
        /// <summary>
        /// Stays true for every way of closing except OK, so the window's close button also counts
        /// as cancel.
        /// </summary>
        private bool m_userCanceled = true;
        /// <summary>
        /// Stays true until SelectCurrentSettings has run, so the SelectionChanged raised while the
        /// combo box is filled and its current entry selected is ignored rather than taken as a
        /// user change.
        /// </summary>
        private bool m_initializingWindow = true;
        private bool m_languageChanged = false;

        /// <summary>
        /// Constructor
        /// </summary>
        public OptionsWindow()
        {
            InitializeComponent();


            string applicationPath = AppDomain.CurrentDomain.BaseDirectory;
            this.Icon = DCTUtils.WPFTools.LoadIconFromFile(Path.Combine(applicationPath, "Images\\options.png"));

            SetLanguageSpecificData();

            // Save options to be able to cancel changes
            App app = Application.Current as App;
            app.SaveOptions();

            // Select controls
            SelectCurrentSettings();

            // Cleared last; from here on, a language selection is treated as the user's choice.
            m_initializingWindow = false;
        }

        #region "Private methods"

        /// <summary>
        /// Set language specific values for the controls.
        /// </summary>
        private void SetLanguageSpecificData()
        {
            try
            {
                // Set window title
                this.Title = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0049");

                // Set control content
                this.checkBoxAutoDetect.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0050");
                this.checkBoxCloseAfterLoading.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0051");
                this.checkBoxAutomaticUpdateCheck.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0055");
                this.labelLanguage.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0052");
                this.buttonOK.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0053");
                this.buttonCancel.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0054");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to set language specific data. " + ex.Message);
            }
        }

        /// <summary>
        /// Select current settings for checkboxes.
        /// </summary>
        private void SelectCurrentSettings()
        {
            try
            {
                // Auto detect vehicle
                Binding myBinding = new Binding("AutoScan");
                // Each binding targets the live GeneralOptions object, so toggling a check box
                // changes the option immediately, before OK is pressed.
                myBinding.Source = App.Options.GeneralOptions;
                myBinding.Mode = BindingMode.TwoWay;
                this.checkBoxAutoDetect.SetBinding(CheckBox.IsCheckedProperty, myBinding);

                // Close after loading
                myBinding = new Binding("AutoClose");
                myBinding.Source = App.Options.GeneralOptions;
                myBinding.Mode = BindingMode.TwoWay;
                this.checkBoxCloseAfterLoading.SetBinding(CheckBox.IsCheckedProperty, myBinding);

                // Automatic update check
                myBinding = new Binding("AutomaticUpdateCheck");
                myBinding.Source = App.Options.GeneralOptions;
                myBinding.Mode = BindingMode.TwoWay;
                this.checkBoxAutomaticUpdateCheck.SetBinding(CheckBox.IsCheckedProperty, myBinding);
                // The update check box is shown or hidden from the stored
                // CheckForUpdatesVisibility value, not through a binding.
                this.checkBoxAutomaticUpdateCheck.Visibility = App.Options.GeneralOptions.CheckForUpdatesVisibility;

                // Language
                SelectLanguage();
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to select current settings. " + ex.Message);
            }
        }

        private void SelectLanguage()
        {
            // Items must be emptied before ItemsSource is set, because WPF throws when ItemsSource
            // is assigned while Items still holds entries.
            try
            {
                // Selecting the the language which is currently effective
                this.comboBoxLanguage.Items.Clear();

                // Create a collection of combobox entries
                ObservableCollection<System.Windows.Controls.ComboBoxItem> collection = new ObservableCollection<System.Windows.Controls.ComboBoxItem>();

                // Set the item list as a source for combobox list
                this.comboBoxLanguage.ItemsSource = collection;

                // Entries show LanguageCountryRegion. The entry whose FileName equals the stored
                // Language is selected, and if none match, nothing is selected.
                List<Language> supportedLanguages = App.Language.GetAvailableLanguages();

                foreach (Language lang in supportedLanguages)
                {
                    ComboBoxItem item = new ComboBoxItem();
                    item.Content = lang.LanguageCountryRegion;
                    collection.Add(item);

                    if (App.Options.GeneralOptions.Language == lang.FileName)
                    {
                        this.comboBoxLanguage.SelectedItem = item;
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to select language setting. " + ex.Message);
            }
        }

        #endregion

        #region "Private events"

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Restore options if user selected Cancel button
            if (m_userCanceled)
            {
                // Restore options
                App app = Application.Current as App;
                // Reloads the state stored when the window opened, discarding the bound edits.
                app.LoadOptions();
            }
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            // Cleared before DialogResult is set, because setting DialogResult closes the dialog
            // and raises Window_Closing, which must then not reload.
            m_userCanceled = false;

            App app = Application.Current as App;
            app.SaveOptions();

            if (m_languageChanged)
            {
                MainWindow m = Application.Current.MainWindow as MainWindow;
                // A changed language reaches the main window only after the user accepts.
                m.UpdateLanguageBindings();
            }
            this.DialogResult = true;
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Restore options in Window_Closing event
        }

        private void comboBoxLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!m_initializingWindow)
            {
                foreach (Language lang in App.Language.GetAvailableLanguages())
                {
                    // The selected entry is matched back to a language by its display text; if
                    // several languages share that text, the last one's FileName is kept.
                    if (lang.LanguageCountryRegion == (comboBoxLanguage.SelectedItem as ComboBoxItem).Content.ToString())
                    {
                        App.Options.GeneralOptions.Language = lang.FileName;
                    }
                }

                // Set on any user selection, even when the language chosen is the one already in
                // use.
                m_languageChanged = true;
            }
        }
        #endregion
    }
}
