///============================================================================
/// DPC.Condition.
///============================================================================
using System;
 

///============================================================================
/// DPC.Condition.
///============================================================================
namespace DPC
{
    /// <summary>
    /// One condition attached to a command: a check type, the target property as a single ID or an
    /// ID path, and an optional pattern, response and Property. Unlike Command, the type and target
    /// are fixed by the constructor and have no setters.
    /// </summary>
    public class Condition
    {
        //Enums.
        public enum ConditionType
        {
            /// <summary>
            /// Enum default. It stays in place when the Type attribute is missing or is not one of
            /// "exists", "equals" or "matches".
            /// </summary>
            NoCondition,
            Exists,
            Equals,
            Match,
            /// <summary>
            /// The negated forms are produced only by the parser from Negate="true"; batch files
            /// have no type names of their own for them.
            /// </summary>
            NotExist,
            NotEqual,
            NotMatch,
        }

        public enum ResponseType
        {
            /// <summary>
            /// Default, meaning no Response attribute was given; None is the explicit "none" value.
            /// </summary>
            NoResponse,
            None,
            Warning,
            Error
        }

        //Fields.
        private ConditionType m_type;
        private UInt16 m_id;
        private UInt16[] m_idPath;
        /// <summary>
        /// Fixed at construction: true only when the array constructor is used.
        /// </summary>
        private bool m_usePropertyIDPath;
        private ResponseType m_response;
        /// <summary>
        /// Null unless a non-empty Pattern attribute was parsed.
        /// </summary>
        private string m_pattern;
        /// <summary>
        /// Optional Property child of the Condition element; null when absent.
        /// </summary>
        private Property m_property;

        ///========================================================================
        /// DPC.Condition (constructor).
        ///========================================================================
        public Condition(ConditionType type, UInt16 propertyId)
        {
            // The single-ID constructor leaves the path null. ID is readable, and IDPath throws.
            m_usePropertyIDPath = false;
            m_type = type;
            m_id = propertyId;
        }

        public Condition(ConditionType type, UInt16[] propertyIdPath)
        {
            // The array is stored by reference as passed in. ID throws, and IDPath returns this
            // same array.
            m_usePropertyIDPath = true;
            m_type = type;
            m_idPath = propertyIdPath;
        }

        ///========================================================================
        /// DPC.Condition.Type
        ///========================================================================
        public ConditionType Type
        {
            get { return m_type; }
        }

        ///========================================================================
        /// DPC.Condition.ID
        ///========================================================================
        public UInt16 ID
        {
            // Throws in path mode, so callers must check UseIDPath or use IDPathAsString.
            get
            {
                if (m_usePropertyIDPath)
                {
                    //Throw exception when tried to use id and path is used instead.
                    throw new Exception("Property ID path should be used instead of ID.");
                }
                else
                {
                    return m_id;
                }
            }
        }

        ///========================================================================
        /// DPC.Condition.IDPath
        ///========================================================================
        public UInt16[] IDPath
        {
            get
            {
                if (!m_usePropertyIDPath)
                {
                    //Throw exception when tried to use path and id is used instead.
                    throw new Exception("Property ID should be used instead of path.");
                }
                else
                {
                    return m_idPath;
                }
            }
        }

        ///========================================================================
        /// DPC.Condition.IDPathAsString.
        ///========================================================================
        public string IDPathAsString
        {
            // Same format as Command: "/1/4/12" for a path, or "12" for a single ID.
            get
            {
                string idPath = String.Empty;

                if (m_usePropertyIDPath)
                {
                    //Format path string.
                    foreach (UInt16 id in m_idPath)
                    {
                        idPath += '/' + id.ToString();
                    }
                }
                else
                {
                    //Use id.
                    idPath = m_id.ToString();
                }

                return idPath;
            }
        }

        ///========================================================================
        /// DPC.Condition.UseIDPath
        ///========================================================================
        public bool UseIDPath
        {
            // Read-only because the mode is chosen by which constructor was called.
            get { return m_usePropertyIDPath; }
        }

        ///========================================================================
        /// DPC.Condition.Property
        ///========================================================================
        public Property Property
        {
            get { return m_property; }
            set { m_property = value; }
        }

        ///========================================================================
        /// DPC.Condition.Pattern
        ///========================================================================
        public string Pattern
        {
            get { return m_pattern; }
            set { m_pattern = value; }
        }

        ///========================================================================
        /// DPC.Condition.Response
        ///========================================================================
        public ResponseType Response
        {
            get { return m_response; }
            set { m_response = value; }
        }
    }
}
