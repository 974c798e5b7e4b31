/*
 * Finds the XML language files in the application's Languages\SUT folder and has LanguageStorage
 * pick the current one. It then points the main window's "Language" XmlDataProvider resource at
 * that file, so bound UI text follows the selection. Entries whose ID contains the event prefix
 * are also registered as event definitions. Initialize must run first, because it fills the
 * storage and selects a language, and every later text lookup reloads the selected file from disk.
 * Most failures are rethrown as plain Exceptions whose message prefixes each layer's text to the
 * inner message, while text lookups log a warning and return an empty string instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml;
using DCTUtils.EventReporting;
using System.Windows;
using System.Xml.XPath;
using System.Windows.Data;

namespace SUT
{
    public class LanguageManager
    {

        /// <summary>
        /// Attribute holding each entry's key; UpdateEventDefinitions filters on it.
        /// </summary>
        private const string m_IDAttributeName = "ID";
        private const string m_TextAttributeName = "Text";
        /// <summary>
        /// Entries whose ID contains this prefix become event definitions keyed by the ID with
        /// every occurrence of the prefix removed, e.g. "lang_text_event_LANG1" registers as
        /// "LANG1".
        /// </summary>
        private const string m_eventDefinitionIDprefix = "lang_text_event_";
        private const string m_rootNode = "Language";

        private string m_pathToLanguageFiles = string.Empty;
        private LanguageStorage m_languageStorage;
        /// <summary>
        /// Null until UpdateToCurrentLanguage succeeds; UpdateLanguage and GetValueFromLanguageFile
        /// dereference it.
        /// </summary>
        private Language m_selectedLanguage;

        public LanguageManager()
        {
            try
            {
                m_languageStorage = new LanguageStorage();
                // Only the path is computed here; the folder is not read until Initialize calls
                // ReadLanguageFiles.
                m_pathToLanguageFiles = System.AppDomain.CurrentDomain.BaseDirectory + "\\Languages\\SUT";
            }
            catch (Exception ex)
            {
                // Only the inner message survives the wrapping, not the original exception type or
                // stack trace.
                throw new Exception("Failed to create language manager. " + ex.Message);
            }

        }

        private void ReadLanguageFiles()
        {
            try
            {
                DirectoryInfo di = new DirectoryInfo(m_pathToLanguageFiles);

                // Only the top folder is searched, and files are added in the order GetFiles
                // returns them; that order decides the first-file fallback in
                // LanguageStorage.GetCurrentLanguage.
                foreach (FileInfo fi in di.GetFiles("*.xml"))
                {
                    string tmp_file = string.Empty;
                    string culture = string.Empty;
                    string tmp_filename = fi.Name; //debug.xml
                    // Culture name is the file name cut at the first ".xml" match, ignoring case,
                    // e.g. "de-DE.XML" gives "de-DE".
                    tmp_file = tmp_filename.Substring(0, tmp_filename.IndexOf(".xml", StringComparison.OrdinalIgnoreCase)); // debug
                    string tmp_filepath = Path.Combine(m_pathToLanguageFiles, tmp_filename);
                    // One unreadable or unlabelled file aborts the whole scan, leaving the files
                    // before it already added to storage.
                    culture = GetLanguageCountryRegion(tmp_filepath);

                    Language tmp_language = new Language(tmp_file, culture, tmp_filepath);
                    m_languageStorage.AddLanguage(tmp_language);                   
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to read language files. " + ex.Message);
            }
        }

        private string GetLanguageCountryRegion(string filePath)
        {
            try
            {
                string tmp_language = string.Empty;

                XmlDocument xmldoc = new XmlDocument();
                // With XmlResolver set to null, external DTDs and entities are not fetched while
                // loading.
                xmldoc.XmlResolver = null;
                xmldoc.Load(filePath);

                System.Xml.XmlElement root = xmldoc.DocumentElement;
                if (root == null)
                {
                    throw new Exception("Root element not found.");
                }


                // The label comes from the root's LanguageName attribute; a missing attribute and
                // an empty value are both errors.
                XmlAttribute langAttr = root.Attributes["LanguageName"];
                if (langAttr == null)
                {
                    throw new Exception("LanguageName attribute missing.");
                }

                tmp_language = langAttr.Value;

                if (tmp_language.Equals(string.Empty))
                {
                    throw new Exception("Language name missing.");
                }

                return tmp_language;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to get language - country / region. " + ex.Message);
            }
        }

        private void UpdateLanguage()
        {
            string tmp_filepath;
 
            // Locks on the manager itself; when called from UpdateToCurrentLanguage the same
            // thread re-enters this monitor, which C# locks allow.
            lock (this)
            {
                try
                {
                    tmp_filepath = m_selectedLanguage.FilePath;

                    XmlDataProvider dataProvider = null;


                    // Without a main window only the event definitions are refreshed and the data
                    // provider keeps its previous source.
                    if (System.Windows.Application.Current.MainWindow != null)
                    {
                        MainWindow mainWindow = System.Windows.Application.Current.MainWindow as MainWindow;

                        // attach xml source to static resource!
                        dataProvider = (System.Windows.Data.XmlDataProvider)mainWindow.FindResource(m_rootNode);
                        // Setting Source makes WPF reload the provider, so XAML bindings on the
                        // "Language" resource show the new file's text.
                        dataProvider.Source = new Uri(tmp_filepath, UriKind.Absolute);
                    }
                    
                    UpdateEventDefinitions(tmp_filepath);
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to update language. " + ex.Message);
                }
            }
        }

        private void UpdateEventDefinitions(string filePath)
        {
            try
            {
                string xPath = string.Empty;
                XmlNode selectedNode = null;

                XmlDocument xmldoc = new XmlDocument();
                xmldoc.XmlResolver = null;
                xmldoc.Load(filePath);

                xPath = "//Language";
                // //Language matches the first Language element anywhere in the file; only its
                // direct children are scanned below, so nested entries are not registered.
                selectedNode = xmldoc.SelectSingleNode(xPath);
                if (selectedNode == null)
                {
                    throw new Exception("Language node not found.");
                }
 
                foreach (XmlNode childNode in selectedNode.ChildNodes)
                {
                    // Contains, not StartsWith, so the prefix may appear anywhere in the ID; text
                    // and comment nodes have null Attributes and are skipped.
                    if (childNode.Attributes != null && childNode.Attributes[m_IDAttributeName] != null && childNode.Attributes[m_IDAttributeName].Value.Contains(m_eventDefinitionIDprefix))
                    {                        
                        // InnerText joins all descendant text of the entry into the definition
                        // text.
                        DCTUtils.EventDefinitionManager.AddDefinition(childNode.Attributes[m_IDAttributeName].Value.Replace(m_eventDefinitionIDprefix, ""), childNode.InnerText);
                    }
                }
                
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to update event definitions. " + ex.Message);
            }
        }

        /// <summary>
        /// A second call appends the same files to storage again, since AddLanguage keeps
        /// duplicates.
        /// </summary>
        public void Initialize()
        {
            lock (this)
            {
                try
                {
                    ReadLanguageFiles();
                    UpdateToCurrentLanguage();
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to initialize language manager. " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Re-reads the language option through LanguageStorage, which may rewrite that option,
        /// then rebinds UI and event texts; call after changing the option.
        /// </summary>
        public void UpdateToCurrentLanguage()
        {            
            lock (this)
            {
                try
                {
                    m_selectedLanguage = m_languageStorage.GetCurrentLanguage();
                    UpdateLanguage();
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to set language. " + ex.Message);
                }
            }
        }

        public List<Language> GetAvailableLanguages()
        {
            try
            {
                // Returns the storage's own list, so changes made by callers change what
                // GetCurrentLanguage sees.
                return m_languageStorage.Languages;
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to get available languages. " + ex.Message);
            }
        }

        public string GetCultureName(string languageCountryRegion)
        {
            try
            {
                // Linear, case-sensitive match on the label; with duplicate labels the first file
                // in scan order wins.
                foreach (Language language in m_languageStorage.Languages)
                {
                    if (language.LanguageCountryRegion.Equals(languageCountryRegion))
                    {
                        return language.CultureName;
                    }
                }

                throw new Exception("Correct language not found.");
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to get culture name. " + ex.Message);
            }
        }
  
        /// <summary>
        /// The selected file is parsed again on every call, so edits on disk show up at once at the
        /// cost of one load per lookup.
        /// </summary>
        public string GetValueFromLanguageFile(string xpath)
        {
            lock (this)
            {
                try
                {
                    string textValue = string.Empty;
                    XmlDocument xmldoc = new XmlDocument();
                    xmldoc.XmlResolver = null;
                    xmldoc.Load(m_selectedLanguage.FilePath);

                    XmlNode node = xmldoc.SelectSingleNode(xpath);
                    if (node == null)
                    {
                        throw new Exception("Node not found, Xpath was " + xpath + ".");
                    }

                    textValue = node.InnerText;
                    return textValue;
                }
                catch (Exception ex)
                {
                    // Any failure, including a bad XPath or no language selected yet, is logged as
                    // a warning with the LANG1 text, and the caller gets an empty string instead
                    // of an exception.
                    EventStorage.AddEvent(new DCTEvent(DCTUtils.EventDefinitionManager.GetDefinitionText("LANG1") +
                        DCTUtils.EventDefinitionManager.FormatException(ex.Message),
                        DCTEvent.EventType.WARNING));

                    return string.Empty;
                }
            }
        }


        public string GetValueFromLanguageFileByID(string ID)
        {
            // Relative path from the document node, so it matches Text children of a root named
            // Language, e.g. ID "abc" gives Language/Text[@ID='abc'].
            string xpath = string.Concat("Language/Text[@ID='", ID, "']");
            return GetValueFromLanguageFile(xpath);
        }
    }
}
