using System;
using System.Collections;

namespace SUT
{
	/// <summary>
	/// Container for initializing parameters.
    /// </summary>
    internal class StartupVariables : Hashtable
    {
        private string m_name = String.Empty;

        /// <summary>
        /// Name of the test parameters
        /// </summary>
        public string Name
        {
            get { return m_name; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="name">Name of the protocol/domain</param>
        public StartupVariables(string name)
        {
            m_name = name;
        }

        /// <summary>
        /// Get variable value
        /// </summary>
        /// <param name="variableName">Name of the variable</param>
        public string GetVariableValue(string variableName)
        {
            // Lookup is a linear, case-sensitive scan of the keys. A name with no match returns
            // String.Empty, and a non-string key throws InvalidCastException.
            foreach (string key in this.Keys)
			{
                if (key.Equals(variableName))
                {
                    return this[key].ToString();
                }
			}
            return String.Empty;
        }
    }
}
