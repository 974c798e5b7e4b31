/*
 * Keeps the discovered languages in scan order and decides which one is current: the file named by
 * the Language option, else the application's custom language, else the first file. On fallback it
 * logs a LANG2 warning and writes the chosen file name back into the option, so later calls match
 * on the first pass. An empty list is an error.
 */
using System;
using System.Collections.Generic;
using DCTUtils.EventReporting;

namespace SUT
{
    public class LanguageStorage
    {
        List<Language> m_languages;

        public LanguageStorage()
        {
            m_languages = new List<Language>();
        }

        /// <summary>
        /// Duplicates are kept; nothing checks for an existing entry.
        /// </summary>
        public void AddLanguage(Language language)
        {
            try
            {
                m_languages.Add(language);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to add language to the storage. " + ex.Message);
            }
        }

        public Language GetCurrentLanguage()
        {
            try
            {
                foreach (Language language in m_languages)
                {
                    // File names are compared exactly with ==, so case must match, e.g.
                    // "en-US.xml" does not match "EN-US.XML".
                    if (language.FileName == App.Options.GeneralOptions.Language)
                    {
                        return language;
                    }
                }

                EventStorage.AddEvent(new DCTEvent(DCTUtils.EventDefinitionManager.GetDefinitionText("LANG2"), DCTEvent.EventType.WARNING));

                if (m_languages.Count > 0)
                {
                    foreach (Language language in m_languages)
                    {
                        // Second choice: the file named by App.GetCustomLanguage, compared by
                        // exact file name.
                        if (((App)System.Windows.Application.Current).GetCustomLanguage() == language.FileName)
                        {
                            App.Options.GeneralOptions.Language = language.FileName;
                            return language;
                        }
                    }

                    // Last resort is the first file found by the scan.
                    App.Options.GeneralOptions.Language = m_languages[0].FileName;
                    return m_languages[0];
                }
                else
                {
                    throw new Exception("Language storage is empty.");
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to get language. " + ex.Message);
            }
        }

        public List<Language> Languages
        {
            get { return m_languages; }
        }
    }
}
