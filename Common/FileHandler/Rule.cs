using System.IO;
using System.Xml.Linq;

namespace FileHandler
{
    /// <summary>
    /// A rule of a package (a &lt;Rule&gt; of content.vdb): a check run on the drive before, at or after a file or a child package,
    /// or before the loader, and what to do when it fails.
    /// </summary>
    public class Rule
    {
        /// <summary>Where a rule stands.</summary>
        internal enum Place
        {
            Loader,
            Before,
            At,
            After
        }

        /// <summary>Result value of the last run (replaces #RESULT# in Message); a field, the loader passes it by ref.</summary>
        public string ResultValue = string.Empty;

        private int m_number;
        private string m_symbol;
        private string m_value;
        private string m_min;
        private string m_max;
        private bool m_inverse;
        private bool m_optional;
        private int m_action;
        private string m_message;
        private Place m_place;
        private bool m_fileLevel;
        private int m_target;

        /// <summary>
        /// Reads a &lt;Rule&gt; element; number is the rule's place among the rules, used when it has no Number.
        /// </summary>
        internal Rule(XElement element, int number)
        {
            // The rule's position among the rules is the default. An explicit Number may repeat
            // another rule's number.
            m_number = ContentVDB.GetInt(element, "Number", number);
            // Symbol is required.
            m_symbol = ContentVDB.GetString(element, "Symbol", null);
            m_value = ContentVDB.GetString(element, "Value", string.Empty);
            m_min = ContentVDB.GetString(element, "Min", string.Empty);
            m_max = ContentVDB.GetString(element, "Max", string.Empty);
            m_inverse = ContentVDB.GetBool(element, "Inverse", false);
            m_optional = ContentVDB.GetBool(element, "Optional", false);
            m_action = ContentVDB.GetInt(element, "Action", 0);
            m_message = ContentVDB.GetString(element, "Message", string.Empty);

            // Case is ignored; without Place the rule stands at its target.
            string place = ContentVDB.GetString(element, "Place", "at").ToLower();
            switch (place)
            {
                case "loader": m_place = Place.Loader; break;
                case "before": m_place = Place.Before; break;
                case "at": m_place = Place.At; break;
                case "after": m_place = Place.After; break;
                default:
                    throw new InvalidDataException("rule " + m_number + ": Place '" + place + "' is not loader, before, at or after");
            }

            // A rule names at most one target.
            if (element.Attribute("File") != null && element.Attribute("Package") != null)
            {
                throw new InvalidDataException("rule " + m_number + " names both a File and a Package");
            }
            // Without a Package attribute the rule is file level, also when it names neither
            // target. File then defaults to 0, the package itself.
            m_fileLevel = element.Attribute("Package") == null;
            // The range is checked later by ContentVDB.SetChildCounts, once the numbers of child
            // packages and files are known. Loader rules also get a target, which is ignored.
            m_target = m_fileLevel ? ContentVDB.GetInt(element, "File", 0) : ContentVDB.GetInt(element, "Package", 0);
        }

        #region Properties

        /// <summary>Number of the rule (for the log).</summary>
        public int Number
        {
            get { return m_number; }
        }

        /// <summary>The rule command (e.g. debug, loaderver, getvalue, getbootversion).</summary>
        public string Symbol
        {
            get { return m_symbol; }
        }

        /// <summary>Argument of the command.</summary>
        public string Value
        {
            get { return m_value; }
        }

        /// <summary>Lowest accepted result ("n/a": none).</summary>
        public string Min
        {
            get { return m_min; }
        }

        /// <summary>Highest accepted result ("n/a": none).</summary>
        public string Max
        {
            get { return m_max; }
        }

        /// <summary>The result is inverted.</summary>
        public bool Inverse
        {
            get { return m_inverse; }
        }

        /// <summary>Optional rules in a row are alternatives: one of them has to pass.</summary>
        public bool Optional
        {
            get { return m_optional; }
        }

        /// <summary>What a failure does: -2 throw, -1 continue silently, 0 forbid, 1 warn and ask, 2 warn and stop, 3 inform and stop.</summary>
        public int Action
        {
            get { return m_action; }
        }

        /// <summary>Message shown on failure; #RESULT# stands for ResultValue.</summary>
        public string Message
        {
            get { return m_message; }
        }

        /// <summary>Result of the last run.</summary>
        public bool Result { get; set; }

        #endregion

        #region Place in the package

        internal Place StandsAt
        {
            get { return m_place; }
        }

        /// <summary>True: the rule stands at a file (File attribute, 0 = the package itself); false: at a child package.</summary>
        internal bool FileLevel
        {
            get { return m_fileLevel; }
        }

        /// <summary>The number of the file (among the package's files) or of the child package, as written.</summary>
        internal int Target
        {
            get { return m_target; }
        }

        #endregion
    }
}
