using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace DCTUtils.UIComponents
{
    /// <summary>
    /// A message box window like System.Windows.MessageBox whose caption is shown whole: a caption of more than one short line
    /// (e.g. an instruction "Press Yes to close program or No to continue.") is written under the message as well as in the title bar.
    /// </summary>
    /// <remarks>
    /// The window is built in code. It may be created and shown (ShowDialog) on any STA thread, also on a worker thread that does
    /// not own the Application: it never uses Application.Current.MainWindow as its owner; without an owner it stays on top.
    /// </remarks>
    public class CustomMessageBox : Window
    {
        #region Fields

        /// <summary>
        /// A 55-character caption gets the title of its first 40 characters plus "..." and is
        /// written whole under the message.
        /// </summary>
        private const int m_maxTitleLength = 40;

        private TextBlock m_messageText;
        private TextBlock m_captionText;
        private Image m_image;
        private StackPanel m_buttonPanel;
        private MessageBoxButton m_buttons = MessageBoxButton.OK;
        private MessageBoxResult m_result = MessageBoxResult.OK;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates an empty message box with an OK button; set Caption, Message, MessageBoxButton and MessageBoxImage, then ShowDialog.
        /// </summary>
        public CustomMessageBox()
        {
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // Without an owner the box stays on top so it is not hidden behind other windows. Show
            // turns this off when it sets an owner.
            Topmost = true;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            MinWidth = 280;
            // With SizeToContent the width would follow the longest line; MaxWidth makes long
            // messages wrap instead.
            MaxWidth = 640;

            m_image = new Image();
            m_image.Width = 32;
            m_image.Height = 32;
            m_image.Margin = new Thickness(0, 0, 14, 0);
            m_image.VerticalAlignment = VerticalAlignment.Top;
            // Collapsed until MessageBoxImage gives an icon, so no empty 32-pixel gap and margin
            // are left.
            m_image.Visibility = Visibility.Collapsed;

            m_messageText = new TextBlock();
            m_messageText.TextWrapping = TextWrapping.Wrap;

            m_captionText = new TextBlock();
            m_captionText.TextWrapping = TextWrapping.Wrap;
            m_captionText.Margin = new Thickness(0, 10, 0, 0);
            // Made visible only by the Caption setter, for a long or multi-line caption.
            m_captionText.Visibility = Visibility.Collapsed;

            StackPanel texts = new StackPanel();
            texts.VerticalAlignment = VerticalAlignment.Center;
            texts.Children.Add(m_messageText);
            texts.Children.Add(m_captionText);

            DockPanel body = new DockPanel();
            body.Margin = new Thickness(14);
            // The last child added to a DockPanel fills the rest, so the texts must be added after
            // the docked image.
            DockPanel.SetDock(m_image, Dock.Left);
            body.Children.Add(m_image);
            body.Children.Add(texts);

            m_buttonPanel = new StackPanel();
            m_buttonPanel.Orientation = Orientation.Horizontal;
            m_buttonPanel.HorizontalAlignment = HorizontalAlignment.Right;
            m_buttonPanel.Margin = new Thickness(14, 0, 14, 14);

            DockPanel root = new DockPanel();
            // The button panel must be added before the body, which fills the space above it.
            DockPanel.SetDock(m_buttonPanel, Dock.Bottom);
            root.Children.Add(m_buttonPanel);
            root.Children.Add(body);
            Content = root;

            // A box shown without setting MessageBoxButton still has an OK button and result.
            CreateButtons();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Shows a modal message box and returns the button the user pressed (as MessageBox.Show).
        /// </summary>
        /// <param name="owner">Owner window; used only when it has been shown already (may be null). Called from another thread,
        /// the box is shown on the owner's thread.</param>
        /// <param name="messageText">The message.</param>
        /// <param name="caption">Title; a caption longer than one short line is also written in full under the message.</param>
        /// <param name="buttons">Buttons to show.</param>
        /// <param name="image">Icon to show.</param>
        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton buttons, MessageBoxImage image)
        {
            // A window may only be used on its Dispatcher's thread. Invoke runs the call there and
            // waits until the box is closed.
            if (owner != null && !owner.Dispatcher.CheckAccess())
            {
                return owner.Dispatcher.Invoke(new Func<MessageBoxResult>(delegate { return Show(owner, messageText, caption, buttons, image); }));
            }

            CustomMessageBox messageBox = new CustomMessageBox();
            messageBox.Caption = caption;
            messageBox.Message = messageText;
            messageBox.MessageBoxButton = buttons;
            messageBox.MessageBoxImage = image;

            // The handle is zero until the owner has been shown, and WPF throws when Owner is set
            // to a window never shown.
            if (owner != null && new WindowInteropHelper(owner).Handle != IntPtr.Zero)
            {
                messageBox.Owner = owner;
                // An owned box already stays above its owner, so it need not cover other
                // applications.
                messageBox.Topmost = false;
                messageBox.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }

            messageBox.ShowDialog();
            // Closing through the title bar leaves the result set by CreateButtons.
            return messageBox.MessageBoxResult;
        }

        #endregion

        #region Private methods

        private void CreateButtons()
        {
            // Runs again whenever MessageBoxButton is set, so the old buttons must go first.
            m_buttonPanel.Children.Clear();

            switch (m_buttons)
            {
                case MessageBoxButton.OKCancel:
                    AddButton("OK", MessageBoxResult.OK, true, false);
                    AddButton("Cancel", MessageBoxResult.Cancel, false, true);
                    // The result when the box is closed without pressing a button. Escape presses
                    // the IsCancel button.
                    m_result = MessageBoxResult.Cancel;
                    break;
                case MessageBoxButton.YesNo:
                    // The underscore makes Y the access key (Alt+Y).
                    AddButton("_Yes", MessageBoxResult.Yes, true, false);
                    AddButton("_No", MessageBoxResult.No, false, true);
                    m_result = MessageBoxResult.No;
                    break;
                case MessageBoxButton.YesNoCancel:
                    AddButton("_Yes", MessageBoxResult.Yes, true, false);
                    AddButton("_No", MessageBoxResult.No, false, false);
                    AddButton("Cancel", MessageBoxResult.Cancel, false, true);
                    m_result = MessageBoxResult.Cancel;
                    break;
                default:
                    // OK is both the default and the cancel button, so Enter and Escape both give
                    // OK.
                    AddButton("OK", MessageBoxResult.OK, true, true);
                    m_result = MessageBoxResult.OK;
                    break;
            }
        }

        private void AddButton(string text, MessageBoxResult result, bool isDefault, bool isCancel)
        {
            Button button = new Button();
            button.Content = text;
            button.MinWidth = 75;
            button.Margin = new Thickness(8, 0, 0, 0);
            button.Padding = new Thickness(8, 2, 8, 2);
            button.IsDefault = isDefault;
            button.IsCancel = isCancel;
            // Each handler keeps its own result.
            button.Click += delegate
            {
                m_result = result;
                Close();
            };
            m_buttonPanel.Children.Add(button);
        }

        private static System.Drawing.Icon GetSystemIcon(MessageBoxImage image)
        {
            switch (image)
            {
                case MessageBoxImage.Error:
                    return System.Drawing.SystemIcons.Error;
                case MessageBoxImage.Question:
                    return System.Drawing.SystemIcons.Question;
                case MessageBoxImage.Warning:
                    return System.Drawing.SystemIcons.Warning;
                case MessageBoxImage.Information:
                    return System.Drawing.SystemIcons.Information;
                default:
                    return null;
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Title of the box; when it is longer than one short line it is written in full under the message as well.
        /// </summary>
        public string Caption
        {
            set
            {
                string caption = value ?? string.Empty;
                // The title is one line: "a\r\nb" becomes "a b".
                string title = caption.Trim().Replace("\r", "").Replace("\n", " ");
                // The line break is tested on the untrimmed caption, the length on the single-line
                // title.
                bool showInBody = caption.Contains("\n") || title.Length > m_maxTitleLength;

                Title = title.Length > m_maxTitleLength ? title.Substring(0, m_maxTitleLength) + "..." : title;
                // The body keeps the caption's line breaks.
                m_captionText.Text = caption.Trim();
                m_captionText.Visibility = showInBody ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The message.
        /// </summary>
        public string Message
        {
            set { m_messageText.Text = value ?? string.Empty; }
        }

        /// <summary>
        /// Buttons to show (OK by default).
        /// </summary>
        public MessageBoxButton MessageBoxButton
        {
            set
            {
                m_buttons = value;
                CreateButtons();
            }
        }

        /// <summary>
        /// Icon to show (none by default).
        /// </summary>
        public MessageBoxImage MessageBoxImage
        {
            set
            {
                // Hand/Stop and Exclamation/Asterisk have the same values as Error, Warning and
                // Information, so they get icons too. None gives no image.
                System.Drawing.Icon icon = GetSystemIcon(value);
                if (icon == null)
                {
                    m_image.Source = null;
                    m_image.Visibility = Visibility.Collapsed;
                }
                else
                {
                    // Converts the GDI icon handle to a WPF image; Int32Rect.Empty takes the whole
                    // icon.
                    m_image.Source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    m_image.Visibility = Visibility.Visible;
                }
            }
        }

        /// <summary>
        /// The button the user pressed; closing the box otherwise gives Cancel (No for Yes/No, OK for OK).
        /// </summary>
        public MessageBoxResult MessageBoxResult
        {
            get { return m_result; }
        }

        #endregion
    }
}
