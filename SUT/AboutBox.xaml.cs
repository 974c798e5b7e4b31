using System;
using System.Windows;

namespace SUT
{
    /// <summary>
    /// Help > About: the program's name, description, version and vendor (resources appName, appVersion, appVendor).
    /// </summary>
    public partial class AboutBox : Window
    {
        public AboutBox()
        {
            InitializeComponent();

            // The images are read from the program folder, not the working directory, so they are
            // found wherever the program is started from.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            Icon = DCTUtils.WPFTools.LoadIconFromFile(baseDir + "Images\\logo.ico");
            LogoImage.Source = DCTUtils.WPFTools.LoadBitmapImageFromFile(baseDir + "Images\\main_logo.png");

            // This runs after InitializeComponent because the named controls exist only from then
            // on.
            SetLanguage();
        }

        /// <summary>
        /// Sets controls text to current language.
        /// </summary>
        private void SetLanguage()
        {
            // FindResource throws when no appName resource is defined.
            Title = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0042") + " " + (string)FindResource("appName"); // "About"
            VersionLabel.Text = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0043"); // "Version:"
            CopyrightLabel.Text = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0044"); // "Copyright:"
            DescriptionTextBlock.Text = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0047");
            CloseButton.Content = App.Language.GetValueFromLanguageFileByID("lang_text_sut_0048"); // "Close"
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
