using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace FileHandler
{
    /// <summary>
    /// The description of a package, read from its content.vdb: name, syntax version, protocol, route, reset command,
    /// loader entries and rules.
    /// </summary>
    public class ContentVDB
    {
        /// <summary>Protocol the package is loaded with.</summary>
        public enum Protocol
        {
            Mboot,
            HMI
        }

        private string m_packageName;
        private string m_syntaxVer;
        private Protocol m_usedProtocol;
        private string m_route;
        private string m_resetCommand;
        private List<string> m_loaderCode = new List<string>();
        private List<string> m_loaderFileName = new List<string>();
        private List<string> m_loaderPath = new List<string>();
        private List<string> m_loaderAddress = new List<string>();
        private List<string> m_loaderKey = new List<string>();
        private List<Rule> m_rules = new List<Rule>();
        private int m_childPackageCount;

        /// <summary>
        /// Reads the &lt;Package&gt; root element of a content.vdb with its &lt;Loader&gt; and &lt;Rule&gt; elements.
        /// </summary>
        internal ContentVDB(XElement package)
        {
            if (package.Name.LocalName != "Package")
            {
                throw new InvalidDataException("the root element is <" + package.Name.LocalName + ">, not <Package>");
            }

            // A null default makes Name required, so a package without it throws.
            m_packageName = GetString(package, "Name", null);
            m_syntaxVer = GetString(package, "SyntaxVer", string.Empty);
            string protocol = GetString(package, "Protocol", "Mboot");
            // Enum.TryParse also accepts numeric text such as "7", so IsDefined rejects values
            // that are not members. Matching ignores case, and a missing Protocol means Mboot.
            if (!Enum.TryParse(protocol, true, out m_usedProtocol) || !Enum.IsDefined(typeof(Protocol), m_usedProtocol))
            {
                throw new InvalidDataException("Protocol '" + protocol + "' is neither Mboot nor HMI");
            }
            m_route = GetString(package, "Route", string.Empty);
            m_resetCommand = GetString(package, "ResetCommand", string.Empty);

            foreach (XElement loader in package.Elements("Loader"))
            {
                // File is required; Code falls back to it.
                string file = GetString(loader, "File", null);
                // All five loader lists get exactly one item per <Loader>, which keeps them
                // index-aligned. VCX.AddFiles reads them by a shared index.
                m_loaderFileName.Add(file);
                m_loaderCode.Add(GetString(loader, "Code", file));
                m_loaderPath.Add(GetString(loader, "Path", string.Empty));
                m_loaderAddress.Add(GetString(loader, "Address", string.Empty));
                m_loaderKey.Add(GetString(loader, "Key", string.Empty));
            }

            foreach (XElement rule in package.Elements("Rule"))
            {
                // The default rule number is the rule's position, counted from 1.
                m_rules.Add(new Rule(rule, m_rules.Count + 1));
            }

            int loaderRules = GetPreLoaderFileRules().Count;
            // Accepted when there are no loaders or no loader rules; otherwise the counts must
            // match. Example: 2 loaders with 1 loader rule throws, while 2 loaders with 0 rules
            // passes.
            if (m_loaderFileName.Count > 0 && loaderRules > 0 && loaderRules != m_loaderFileName.Count)
            {
                throw new InvalidDataException(loaderRules + " loader rules for " + m_loaderFileName.Count + " loaders (one rule per loader, in the same order)");
            }
        }

        #region Properties

        /// <summary>Name of the package as shown to the user.</summary>
        public string PackageName
        {
            get { return m_packageName; }
        }

        /// <summary>Syntax version of the VCX format the package was written for.</summary>
        public string SyntaxVer
        {
            get { return m_syntaxVer; }
        }

        /// <summary>Protocol the package is loaded with.</summary>
        public Protocol UsedProtocol
        {
            get { return m_usedProtocol; }
        }

        /// <summary>Mboot route to the target, "x.c1.c2…".</summary>
        public string Route
        {
            get { return m_route; }
        }

        /// <summary>Reset command before the hand-shake ("HMI", "MPI" or none).</summary>
        public string ResetCommand
        {
            get { return m_resetCommand; }
        }

        /// <summary>Codes of the loaders, one per &lt;Loader&gt; (the loader file name when not given).</summary>
        public List<string> LoaderCode
        {
            get { return m_loaderCode; }
        }

        /// <summary>Mboot paths of the loaders, "&lt;area&gt;[:&lt;file&gt;]".</summary>
        public List<string> LoaderPath
        {
            get { return m_loaderPath; }
        }

        /// <summary>Start addresses of the loaders, "0x" and 4 or 8 hex digits.</summary>
        public List<string> LoaderAddress
        {
            get { return m_loaderAddress; }
        }

        /// <summary>Key selectors of the loaders ("" for none).</summary>
        public List<string> LoaderKey
        {
            get { return m_loaderKey; }
        }

        /// <summary>Names of the loader files in the package folder, in &lt;Loader&gt; order.</summary>
        internal List<string> LoaderFileName
        {
            get { return m_loaderFileName; }
        }

        internal List<Rule> Rules
        {
            get { return m_rules; }
        }

        #endregion

        #region Rules

        /// <summary>
        /// Rules before a child package (fileLevel false; the loader asks for package 1 before the first child package it loads)
        /// or before a file (fileLevel true).
        /// </summary>
        public List<Rule> GetRulesBefore(int number, bool fileLevel)
        {
            return FindRules(Rule.Place.Before, number, fileLevel);
        }

        /// <summary>
        /// Rules at a child package (fileLevel false, number = its NumberInParent) or at a child of this package
        /// (fileLevel true, number = its place in Children counted from 1; 0 = the package itself).
        /// </summary>
        public List<Rule> GetRules(int number, bool fileLevel)
        {
            return FindRules(Rule.Place.At, number, fileLevel);
        }

        /// <summary>
        /// Rules after a child package (fileLevel false; asked for the last one) or after a child (fileLevel true; asked for the last one).
        /// </summary>
        public List<Rule> GetRulesAfter(int number, bool fileLevel)
        {
            return FindRules(Rule.Place.After, number, fileLevel);
        }

        /// <summary>
        /// Rules before the loader: one per loader file, in the same order; the first that passes selects its loader.
        /// </summary>
        public List<Rule> GetPreLoaderFileRules()
        {
            List<Rule> rules = new List<Rule>();
            foreach (Rule rule in m_rules)
            {
                if (rule.StandsAt == Rule.Place.Loader)
                {
                    rules.Add(rule);
                }
            }
            return rules;
        }

        /// <summary>
        /// Sets the numbers of child packages and files of the package; file numbers in the rules count from the first file,
        /// which follows the child packages in Children.
        /// </summary>
        internal void SetChildCounts(int packages, int files)
        {
            // Kept for FindRules, which turns file numbers into places in Children. Until this
            // runs the count is 0 and file numbers stay unshifted.
            m_childPackageCount = packages;
            foreach (Rule rule in m_rules)
            {
                if (rule.StandsAt != Rule.Place.Loader)
                {
                    int count = rule.FileLevel ? files : packages;
                    // File targets range from 0 (the package itself) to files; package targets
                    // range from 1 to packages. Example: with 2 child packages and 3 files, File
                    // 0–3 and Package 1–2 pass. Loader rules are not checked.
                    if (rule.Target < 0 || rule.Target > count || (!rule.FileLevel && rule.Target == 0))
                    {
                        throw new InvalidDataException("rule " + rule.Number + " stands at " + (rule.FileLevel ? "File " : "Package ") + rule.Target
                            + ", but the package has " + count + (rule.FileLevel ? " files" : " child packages"));
                    }
                }
            }
        }

        private List<Rule> FindRules(Rule.Place place, int number, bool fileLevel)
        {
            List<Rule> rules = new List<Rule>();
            foreach (Rule rule in m_rules)
            {
                int childNumber = rule.Target;
                // File 0 means the package itself and stays 0; other file numbers move past the
                // child packages. Example: with 2 child packages, File 1 is child 3.
                if (rule.FileLevel && rule.Target > 0)
                {
                    childNumber += m_childPackageCount;
                }

                // Loader rules never match here, since the public callers only ask for Before, At
                // or After.
                if (rule.StandsAt == place && rule.FileLevel == fileLevel && childNumber == number)
                {
                    rules.Add(rule);
                }
            }
            return rules;
        }

        #endregion

        #region Helpers

        /// <summary>
        /// The item of a loader list at index, or "" when the list has none there.
        /// </summary>
        public static string GetStringFromList(List<string> list, int index)
        {
            // A null list, an index out of range or a null item all give "".
            if (list == null || index < 0 || index >= list.Count || list[index] == null)
            {
                return string.Empty;
            }
            return list[index];
        }

        /// <summary>
        /// An attribute's value; defaultValue when it is missing, or an error when defaultValue is null (a required attribute).
        /// </summary>
        internal static string GetString(XElement element, string name, string defaultValue)
        {
            XAttribute attribute = element.Attribute(name);
            if (attribute != null)
            {
                return attribute.Value;
            }
            if (defaultValue == null)
            {
                throw new InvalidDataException("<" + element.Name.LocalName + "> has no attribute " + name);
            }
            return defaultValue;
        }

        internal static bool GetBool(XElement element, string name, bool defaultValue)
        {
            string value = GetString(element, name, defaultValue ? "true" : "false");
            try
            {
                // Lowered so "True" passes. XmlConvert accepts true, false, 1 and 0, with
                // surrounding whitespace.
                return XmlConvert.ToBoolean(value.Trim().ToLower());
            }
            catch (FormatException)
            {
                throw new InvalidDataException("<" + element.Name.LocalName + "> attribute " + name + " = '" + value + "' is not true or false");
            }
        }

        internal static int GetInt(XElement element, string name, int defaultValue)
        {
            // The default is formatted with XmlConvert so it reads back through ToInt32 unchanged,
            // whatever the culture.
            string value = GetString(element, name, XmlConvert.ToString(defaultValue));
            try
            {
                return XmlConvert.ToInt32(value.Trim());
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                throw new InvalidDataException("<" + element.Name.LocalName + "> attribute " + name + " = '" + value + "' is not a whole number");
            }
        }

        #endregion
    }
}
