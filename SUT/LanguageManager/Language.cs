/*
 * Holds one language file's culture name, its language-country-region label and its full path, all
 * fixed at construction; FileName strips the directory from that path and is the value stored
 * options are compared against.
 */
using System.IO;
namespace SUT
{
    public class Language
    {
        string m_filePath = string.Empty;
        string m_languageCountryRegion = string.Empty;
        string m_cultureName = string.Empty;

        public Language(string cultureName, string languageCountryRegion, string filePath)
        {
            m_cultureName = cultureName;
            m_languageCountryRegion = languageCountryRegion;
            m_filePath = filePath;
        }

        public string CultureName
        {
            get { return m_cultureName; }
        }

        public string LanguageCountryRegion
        {
            get { return m_languageCountryRegion; }
        }

        public string FilePath
        {
            get { return m_filePath; }
        }

        public string FileName
        {
            get { return Path.GetFileName(m_filePath); }
        }
    }
}
