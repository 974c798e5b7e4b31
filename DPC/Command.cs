///============================================================================
/// DPC.Command.
///============================================================================
using System;
using System.Collections.Generic;

///============================================================================
/// DPC.Command.
///============================================================================
namespace DPC
{
    /// <summary>
    /// Holds one parsed batch command: its type, its target as either a single property ID or an ID
    /// path, an optional root Property tree and its Condition list. UseIDPath decides which of ID
    /// and IDPath may be read; reading the other one throws.
    /// </summary>
    public class Command
    {
        //Enums.
        public enum CommandType
        {
            /// <summary>
            /// Enum default, kept by a command whose Type attribute is absent. It is distinct from
            /// None, which the parser sets for an explicit "none".
            /// </summary>
            NoCommand,
            Append,
            Get,
            Set,
            Sign,
            Erase,
            None,
            Uuid,
            Truncate, /*Resize FB data*/
            Rebuild  /*Build FB data array for FB instance data.*/
        }

        //Fields.
        private CommandType m_type;
        private UInt16 m_id;
        /// <summary>
        /// IDs from outer to inner; the last entry is the one compared with the root property ID.
        /// </summary>
        private UInt16[] m_idPath;
        /// <summary>
        /// Set by the parser before ID or IDPath is assigned. Reading the property that does not
        /// match this mode throws.
        /// </summary>
        private bool m_usePropertyIDPath;
        /// <summary>
        /// Null when the Command element had no Property child.
        /// </summary>
        private Property m_rootProperty;
        /// <summary>
        /// Created in the constructor, so a parsed command always has a list, possibly empty.
        /// </summary>
        private List<Condition> m_conditions;
        /// <summary>
        /// Filename and description stay empty strings, not null, when their attributes are absent.
        /// </summary>
        private string m_filename = String.Empty;
        private string m_description = String.Empty;

        ///========================================================================
        /// DPC.Command (constructor).
        ///========================================================================
        public Command()
        {
            m_conditions = new List<Condition>();
        }

        ///========================================================================
        /// DPC.Command.Type.
        ///========================================================================
        public CommandType Type
        {
            get { return m_type; }
            set { m_type = value; }
        }

        ///========================================================================
        /// DPC.Command.ID.
        ///========================================================================
        public UInt16 ID
        {
            // In path mode this throws. For Set commands with a root property only, it also checks
            // that the root property ID equals the stored ID. For example, PropertyId="12" with a
            // Property of ID 13 throws here on reading, not during parsing. Other command types
            // return the ID without comparison.
            get
            {
                if (m_usePropertyIDPath)
                {
                    //Throw exception when tried to use id and path is used instead.
                    throw new Exception("Property ID path should be used instead of ID.");
                }
                else if (m_rootProperty != null && this.Type == CommandType.Set && m_rootProperty.ID != m_id)
                {
                    //Check if match.
                    //Note. Root property ID and command ID must match.
                    throw new Exception("Command property has invalid ID " + m_rootProperty.ID + ".");
                }
                else
                {
                    return m_id;
                }
            }
            // Stored without checking mode or match; any error shows up only when the value is
            // read.
            set { m_id = value; }
        }

        ///========================================================================
        /// DPC.Command.IDPath.
        ///========================================================================
        public UInt16[] IDPath
        {
            // In ID mode this throws. For Set commands with a root property, the last path entry
            // must equal the root property ID, so path [1, 4, 12] needs a root property with ID
            // 12.
            get
            {
                if (!m_usePropertyIDPath)
                {
                    //Throw exception when tried to use path and id is used instead.
                    throw new Exception("Property ID should be used instead of path.");
                }
                else if (m_rootProperty != null && this.Type == CommandType.Set && m_rootProperty.ID != m_idPath[m_idPath.Length - 1])
                {
                    //Check if match.
                    //Note. Root property ID and command ID must match.
                    throw new Exception("Command property has invalid ID " + m_rootProperty.ID + ".");
                }
                else
                {
                    return m_idPath;
                }
            }
            set { m_idPath = value; }
        }

        ///========================================================================
        /// DPC.Command.IDPathAsString.
        ///========================================================================
        public string IDPathAsString
        {
            // Never throws on a mode mismatch. Path mode gives each entry prefixed with "/", so
            // [1, 4, 12] becomes "/1/4/12" and an empty path gives "". Single mode gives the plain
            // number, such as "12".
            get
            {
                string idPath = String.Empty;

                if (m_usePropertyIDPath)
                {
                    //Format path string.
                    foreach (UInt16 id in m_idPath)
                    {
                        // Each entry gets its own leading slash, so the result always starts with
                        // "/" when the path is non-empty.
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
        /// DPC.Command.UseIDPath.
        ///========================================================================
        public bool UseIDPath
        {
            get { return m_usePropertyIDPath; }
            set { m_usePropertyIDPath = value; }
        }

        ///========================================================================
        /// DPC.Command.RootProperty.
        ///========================================================================
        public Property RootProperty
        {
            get
            {
                return m_rootProperty;
            }
            set { m_rootProperty = value; }
        }

        ///========================================================================
        /// DPC.Command.Conditions.
        ///========================================================================
        public List<Condition> Conditions
        {
            get { return m_conditions; }
            set { m_conditions = value; }
        }

        ///========================================================================
        /// DPC.Command.Filename.
        ///========================================================================
        public string Filename
        {
            // Read from the Command element's Filename attribute; SavePropertiesToFile does not
            // write it back.
            get { return m_filename; }
            set { m_filename = value; }
        }

        //#### Debugging & Documentation. ####
        ///========================================================================
        /// DPC.Command.Description.
        ///========================================================================
        public string Description
        {
            // Copied from the Description attribute; it plays no part in parsing or saving logic.
            get { return m_description; }
            set { m_description = value; }
        }
    }
}
