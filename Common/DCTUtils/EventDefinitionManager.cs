using System.Collections.Generic;

namespace DCTUtils
{
    /// <summary>
    /// Texts of events by key (the language file gives them: ID lang_text_event_KEY). Shared by every assembly of the program.
    /// </summary>
    public static class EventDefinitionManager
    {
        private static readonly Dictionary<string, string> m_definitions = new Dictionary<string, string>();
        /// <summary>
        /// Read and written without the lock; a change applies to later lookups.
        /// </summary>
        private static bool m_debug = false;

        /// <summary>
        /// Adds the text of a key, or replaces it (a language change adds every key again).
        /// </summary>
        public static void AddDefinition(string key, string text)
        {
            lock (m_definitions)
            {
                m_definitions[key] = text;
            }
        }

        /// <summary>
        /// Text of a key; the key itself when no text is defined for it, never null.
        /// In debug mode the text is preceded by its key in brackets.
        /// </summary>
        public static string GetDefinitionText(string key)
        {
            string text;
            lock (m_definitions)
            {
                // A missing key, or a key mapped to null, falls back to the key itself, so the
                // user still sees what was meant.
                if (key == null || !m_definitions.TryGetValue(key, out text) || text == null)
                {
                    // A null key gives an empty string, which keeps the never-null rule.
                    return key ?? string.Empty;
                }
            }

            // Formatted outside the lock. In debug mode, key "x" with text "Y" gives "[x] Y".
            return m_debug ? "[" + key + "] " + text : text;
        }

        /// <summary>
        /// The message of an exception as it is appended to an event text.
        /// </summary>
        public static string FormatException(string exceptionMessage)
        {
            // The leading space lets this be appended directly: "Failed." followed by this with
            // "timeout" gives "Failed. Details: timeout".
            return " Details: " + exceptionMessage;
        }

        /// <summary>
        /// Debug mode (command line word "debug"): texts show their keys.
        /// </summary>
        public static bool Debug
        {
            set { m_debug = value; }
        }
    }
}
