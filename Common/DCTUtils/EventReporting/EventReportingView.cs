using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Xml;

namespace DCTUtils.EventReporting
{
    /// <summary>
    /// Window that lists the events of EventStorage (kind and message, oldest first), as they are when it is opened.
    /// </summary>
    /// <remarks>
    /// Its texts come from the program's language file through the given XmlDataProvider: lang_text_sut_0056 (title),
    /// 0057 (kind column), 0058 (message column), 0059 (close button); English when a text is missing.
    /// </remarks>
    public class EventReportingView : Window
    {
        /// <summary>
        /// Program that opens the view.
        /// </summary>
        public enum EventReportingParent
        {
            SUT
        }

        /// <summary>
        /// A row of the list.
        /// </summary>
        private class EventRow
        {
            public EventRow(string kind, string message)
            {
                Kind = kind;
                Message = message;
            }

            public string Kind { get; private set; }
            public string Message { get; private set; }
        }

        #region Fields

        private XmlDataProvider m_languageProvider;
        private EventReportingParent m_parent;

        #endregion

        #region Constructor

        /// <summary>
        /// Creates the view.
        /// </summary>
        /// <param name="style">Style of the parent window; used when it fits a Window of this kind (may be null).</param>
        /// <param name="icon">Icon of the window (may be null).</param>
        /// <param name="languageProvider">The program's "Language" provider (document root Language, children Text ID="...").</param>
        /// <param name="parent">Program that opens the view.</param>
        /// <param name="title">Title of the parent window; the view's title is "title - Event report".</param>
        public EventReportingView(Style style, ImageSource icon, XmlDataProvider languageProvider, EventReportingParent parent, string title)
        {
            m_languageProvider = languageProvider;
            m_parent = parent;

            // Assigning a style whose TargetType this window does not derive from throws in WPF.
            // So only a style with no target, or a target this window derives from, is applied.
            if (style != null && (style.TargetType == null || style.TargetType.IsAssignableFrom(GetType())))
            {
                Style = style;
            }
            if (icon != null)
            {
                Icon = icon;
            }

            // Without a parent title, only the translated "Event report" is shown.
            Title = string.IsNullOrEmpty(title) ? GetText("lang_text_sut_0056", "Event report") : title + " - " + GetText("lang_text_sut_0056", "Event report");
            Width = 760;
            Height = 420;
            MinWidth = 300;
            MinHeight = 200;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;

            GridView columns = new GridView();
            columns.Columns.Add(CreateColumn(GetText("lang_text_sut_0057", "Type"), "Kind", 90));
            columns.Columns.Add(CreateColumn(GetText("lang_text_sut_0058", "Message"), "Message", 620));

            ListView list = new ListView();
            list.View = columns;
            list.Margin = new Thickness(8, 8, 8, 0);
            // Rows are built once here. Events added later show only when the view is opened
            // again.
            list.ItemsSource = CreateRows();

            Button closeButton = new Button();
            closeButton.Content = GetText("lang_text_sut_0059", "Close");
            closeButton.MinWidth = 75;
            closeButton.Padding = new Thickness(8, 2, 8, 2);
            closeButton.Margin = new Thickness(8);
            closeButton.HorizontalAlignment = HorizontalAlignment.Right;
            closeButton.IsDefault = true;
            // With both IsDefault and IsCancel set, Enter and Escape both close the window.
            closeButton.IsCancel = true;
            closeButton.Click += delegate { Close(); };

            DockPanel root = new DockPanel();
            // The button is docked and added first because the DockPanel's last child fills the
            // remaining space, which must be the list.
            DockPanel.SetDock(closeButton, Dock.Bottom);
            root.Children.Add(closeButton);
            root.Children.Add(list);
            Content = root;
        }

        #endregion

        #region Private methods

        private static List<EventRow> CreateRows()
        {
            List<EventRow> rows = new List<EventRow>();
            // EventStorage.Events returns a copy, so this loop is unaffected by events added
            // meanwhile.
            foreach (DCTEvent e in EventStorage.Events)
            {
                rows.Add(new EventRow(GetKind(e.Type), e.Message));
            }
            return rows;
        }

        /// <summary>
        /// Name of an event kind (the upper-case spellings are aliases, so the enum's own name is not used).
        /// </summary>
        private static string GetKind(DCTEvent.EventType type)
        {
            switch (type)
            {
                case DCTEvent.EventType.Error:
                    return "Error";
                case DCTEvent.EventType.Warning:
                    return "Warning";
                case DCTEvent.EventType.Info:
                    return "Info";
                case DCTEvent.EventType.SimpleEvent:
                    return "Event";
                default:
                    // Debug and Debug_Communication.
                    return "Debug";
            }
        }

        private static GridViewColumn CreateColumn(string header, string property, double width)
        {
            GridViewColumn column = new GridViewColumn();
            column.Header = header;
            // Binds by property name, so EventRow's Kind and Message must keep these names.
            column.DisplayMemberBinding = new Binding(property);
            column.Width = width;
            return column;
        }

        /// <summary>
        /// Text of an ID from the language document; the default when there is no document or no such text.
        /// </summary>
        private string GetText(string id, string defaultText)
        {
            // A missing provider, or one without a document, falls back to the defaults.
            XmlDocument document = m_languageProvider != null ? m_languageProvider.Document : null;
            if (document != null)
            {
                // The id goes into a single-quoted XPath literal, so IDs must contain no
                // apostrophe. The IDs used here are fixed literals.
                XmlNode node = document.SelectSingleNode("Language/Text[@ID='" + id + "']");
                // An empty text counts as missing, so the English default is shown.
                if (node != null && node.InnerText.Length > 0)
                {
                    return node.InnerText;
                }
            }
            return defaultText;
        }

        #endregion
    }
}
