/*
 * Holds the path entered for the file to load, localizes its labels and keeps the main window in
 * step. Each text change makes MainWindow re-check its controls, and becoming visible pushes this
 * view's status message to MainWindow.StatusMessage. IsFileValid only checks that the text names
 * an existing file.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace SUT
{
    public partial class SelectFileView : UserControl
    {
        private string m_statusMessage = "Select file.";

        public SelectFileView()
        {
            InitializeComponent();
            SetLanguage();
        }

        /// <summary>
        /// Sets controls text to current language.
        /// </summary>
        public void SetLanguage()
        {
            m_statusMessage = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0013");
            FileTextBlock.Text = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0014");

            // The placeholder replaces the text only when the text does not contain "vcx" in any
            // letter case, so a chosen path such as C:\data\car.VCX survives a language switch.
            if (!FileTextBox.Text.ToLower().Contains("vcx"))
            {
                FileTextBox.Text = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0015");
            }
                
            BrowseButton.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0016");
        }

        private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Set status message
            if (this.Visibility == System.Windows.Visibility.Visible)
            {
                MainWindow window = Application.Current.MainWindow as MainWindow;
                window.StatusMessage = m_statusMessage;
            }
        }

        private void FileTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Enable/disable Next button
            MainWindow window = Application.Current.MainWindow as MainWindow;
            window.CheckControls();
        }

        public bool IsFileValid
        {
            // File.Exists returns false rather than throwing for the placeholder text, an empty
            // string or a malformed path, so all of these count as invalid.
            get { return File.Exists(FileTextBox.Text); }
        }

        public string StatusMessage
        {
            get { return m_statusMessage; }
        }

        public string FileName
        {
            get
            {
                return FileTextBox.Text;
            }

            set
            {
                FileTextBox.Text = value;
            }
        }
    }
}
