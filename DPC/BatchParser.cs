///============================================================================
/// This file contains GatherData and related methods.
///============================================================================
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Text.RegularExpressions;
using System.IO;
using System.Data;

///============================================================================
/// DPC.BatchParser (Gather Data batch parser class).
///============================================================================
namespace DPC
{
    /// <summary>
    /// Reads a batch XML file into a list of Command objects, each with optional Condition objects
    /// and a tree of Property objects, and writes such a command list back out as a batch file.
    /// Parsing runs ParseBatchFile, ValidateBatchFile, ParseXML, ParseCommand, then ParseCondition
    /// or ParseProperty and ParsePropertyData. Every level catches exceptions and rethrows a new
    /// Exception that puts its own context in front of the inner message, so a failure reads as a
    /// chain such as "Failed to parse batch file ... Failed to parse xml. Failed to parse command.
    /// ...".
    /// </summary>
    public class BatchParser
    {
        //Method fields.
        private Command m_command;                          //Parser uses this temporary command object for parsing.
        /// <summary>
        /// ParseXML fills this list and ParseBatchFile returns the list itself, not a copy. It is
        /// never cleared, so commands from an earlier call on the same instance stay in it.
        /// </summary>
        private List<Command> m_commands;                   //List of commands from batch file.
        /// <summary>
        /// Shared by the parsing and saving helpers. Besides name and number lookups, it gives an
        /// array type's entry sub type and that sub type's byte size, which ParsePropertyData
        /// multiplies by the Elements count.
        /// </summary>
        private CommUtils.IECTypeConverter m_IECTypeConverter
            = new CommUtils.IECTypeConverter();             //This type converter is used for converting IEC type names to IEC type numbers (ushort) and vice versa.
        /// <summary>
        /// Replaced by a new validator on each ValidateBatchFile call.
        /// </summary>
        private XSDValidator m_XSDValidator;
        /// <summary>
        /// Holds the names of the seven IEC array types and is filled once in the constructor.
        /// IsThisArrayNode compares data element names against it to decide whether an element
        /// holds one child element per array entry.
        /// </summary>
        private List<string> m_arrayNodeNames;

        //Batch file XMLnamespaces.
        private const string m_xmlns = "xmlns";

        /// <summary>
        /// Written on every element of a saved batch file. When parsing, RemoveNSFromNodeName
        /// strips prefixes first, so the prefix plays no part in the name checks.
        /// </summary>
        private const string m_vnNamespacePrefix = "vn";
        /// <summary>
        /// Namespace URI bound to the vn prefix in saved files. It is also paired with the schema
        /// file name in the schemaLocation attribute.
        /// </summary>
        private const string m_vnNamespaceValue = "welvovia";

        /// <summary>
        /// The xsi prefix and the standard XML Schema instance namespace are declared on the saved
        /// root, so its schemaLocation attribute is read as the schema hint.
        /// </summary>
        private const string m_xsiNamespacePrefix = "xsi";
        private const string m_xsiNamespaceValue = "http://www.w3.org/2001/XMLSchema-instance";

        /// <summary>
        /// Local name of the xsi:schemaLocation attribute written on the saved root element.
        /// </summary>
        private const string m_schemaLocationPrefix = "schemaLocation";
        /// <summary>
        /// Used twice. ValidateBatchFile looks for a schema file of this name in the application
        /// base directory, and InitializeXMLDocument writes it as the file part of the
        /// schemaLocation hint.
        /// </summary>
        private const string m_schemaLocationValue = "Command.xsd";

        //XML node names.
        private const string m_batchNodeName = "Batch";
        /// <summary>
        /// Element holding one property. It appears under Command, under Condition and as each item
        /// inside List or ProtectedList elements.
        /// </summary>
        private const string m_propertyNodeName = "Property";
        /// <summary>
        /// ParseProperty also passes the two list element names to the type converter as IEC type
        /// names, so they must match the converter's names for the list types.
        /// </summary>
        private const string m_protectedListNodeName = "ProtectedList";
        private const string m_listNodeName = "List";
        /// <summary>
        /// Written once per command when saving. When parsing, every non-comment child of the root
        /// is taken as a command without checking this name.
        /// </summary>
        private const string m_commandNodeName = "Command";
        /// <summary>
        /// Optional child of Command, parsed by ParseCondition; a command may hold several, kept in
        /// document order.
        /// </summary>
        private const string m_conditionNodeName = "Condition";
        private const string m_textNodeName = "#text";

        //XML Attribute names.
        private const string m_typeAttributeName = "Type";
        /// <summary>
        /// Read on Command and Condition elements as either a single ID or a slash-separated ID
        /// path, and on Property elements as a single ID only.
        /// </summary>
        private const string m_propertyIDAttributeName = "PropertyId";
        /// <summary>
        /// Copied to Property.Name when parsing; AddProperty does not write it back out.
        /// </summary>
        private const string m_nameAttributeName = "Name";
        private const string m_descriptionAttributeName = "Description";
        /// <summary>
        /// Declared byte length of a property's data. When the data element also has an Elements
        /// attribute, ParsePropertyData checks that both agree.
        /// </summary>
        private const string m_lengthAttributeName = "Length";
        /// <summary>
        /// Read only on Command elements.
        /// </summary>
        private const string m_filenameAttributeName = "Filename";
        /// <summary>
        /// Accepts only the exact lowercase values "true" and "false"; any other value throws.
        /// "true" turns the condition type into its negated form.
        /// </summary>
        private const string m_negateAttributeName = "Negate";
        /// <summary>
        /// Count of array entries, multiplied by the size of one entry to get the data length in
        /// bytes.
        /// </summary>
        private const string m_elementsAttributeName = "Elements";
        /// <summary>
        /// Condition response value. It must be exactly "none", "warning" or "error", compared
        /// case-sensitively.
        /// </summary>
        private const string m_responseAttributeName = "Response";
        /// <summary>
        /// Stored on the condition only when the value is non-empty.
        /// </summary>
        private const string m_patternAttributeName = "Pattern";
        /// <summary>
        /// Read from the data element inside Property, not from Property itself, and converted to a
        /// byte.
        /// </summary>
        private const string m_multipleAttributeName = "Multiple";

        //Attribute values.
        private const string m_commandTypeValue = "none";
        /// <summary>
        /// These values are matched case-sensitively, unlike command types, which are lower-cased
        /// before matching.
        /// </summary>
        private const string m_negateTrueValue = "true";
        private const string m_negateFalseValue = "false";
        /// <summary>
        /// An absent Response attribute leaves the condition at ResponseType.NoResponse, which is
        /// distinct from the explicit "none".
        /// </summary>
        private const string m_responseTypeNone = "none";
        private const string m_responseTypeWarning = "warning";
        private const string m_responseTypeError = "error";

        ///========================================================================
        /// DPC.BatchParser.BatchParser (constructor).
        ///========================================================================
        public BatchParser()
        {
            // Any setup exception is rethrown with a batch-file message that keeps only the inner
            // message text.
            try
            {
                //Initialize fields.
                m_command = new Command();
                m_commands = new List<Command>();

                //Initialize XML array node names.
                this.InitializeArrayNodeNames();
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to process batch file. " + ex.Message);
            }
        }

        ///========================================================================
        /// DPC.BatchParser.InitializeArrayNodeNames.
        ///========================================================================
        private void InitializeArrayNodeNames()
        {
            //Create the type converter.
            CommUtils.IECTypeConverter converter = new CommUtils.IECTypeConverter();

            //Create array.
            m_arrayNodeNames = new List<string>();

            //Fill array.
            m_arrayNodeNames.Add(converter.GetIECName((int)CommUtils.IEC61131Types.t_bool_arr));
            // Each name comes from the converter, so this list follows the converter's naming.
            // IsThisArrayNode later matches element names against it exactly and case-sensitively.
            m_arrayNodeNames.Add(converter.GetIECName((int)CommUtils.IEC61131Types.t_byte_arr));
            m_arrayNodeNames.Add(converter.GetIECName((int)CommUtils.IEC61131Types.t_dword_arr));
            m_arrayNodeNames.Add(converter.GetIECName((int)CommUtils.IEC61131Types.t_sint_arr));
            m_arrayNodeNames.Add(converter.GetIECName((int)CommUtils.IEC61131Types.t_int_arr));
            m_arrayNodeNames.Add(converter.GetIECName((int)CommUtils.IEC61131Types.t_dint_arr));
            m_arrayNodeNames.Add(converter.GetIECName((int)CommUtils.IEC61131Types.t_word_arr));
        }

        ///========================================================================
        /// DPC.BatchParser.ValidateBatchFile.
        ///========================================================================
        private void ValidateBatchFile(string filePath)
        {
            // The schema is looked up in the application base directory, not beside the batch file
            // or in the working directory. Its file name is appended directly to BaseDirectory.
            try
            {
                //Get the schema path.
                string schemaPath = AppDomain.CurrentDomain.BaseDirectory + m_schemaLocationValue;

                //Create XSDValidator.
                m_XSDValidator = new XSDValidator();

                //Validate XML file.
                m_XSDValidator.Validate(filePath, schemaPath);
            }
            catch (Exception ex)
            {
                // Rethrowing here makes ParseBatchFile stop before the file is loaded for parsing.
                throw new Exception("Failed to validate batch file. " + ex.Message);
            }
        }

        ///========================================================================
        /// DPC.BatchParser.ParseXML (rootnode).
        ///========================================================================
        private void ParseXML(XmlNode rootNode)
        {
            // Checks the root element name after stripping its prefix, then parses each
            // non-comment child as a command in document order and appends the result to
            // m_commands.
            try
            {
                //Batch node found.
                //Note. Batch node can have many Command nodes.

                //Read XML file.
                if (RemoveNSFromNodeName(rootNode.Name) != m_batchNodeName)
                {
                    // For example, "vn:Batch" passes as "Batch", but "vn:batch" fails because the
                    // comparison is case-sensitive.
                    throw new Exception("Batch node not found.");
                }

                //Fetch commands.
                foreach (XmlNode childNode in rootNode.ChildNodes)
                {
                    //Skip comments.
                    if (childNode.NodeType == XmlNodeType.Comment) continue;

                    //Parse a single command.
                    m_commands.Add(this.ParseCommand(childNode));
                }
            }
            catch (Exception ex)
            {
                // A failure in one command stops parsing, but commands already appended stay in
                // m_commands.
                throw new Exception("Failed to parse xml. " + ex.Message);
            }
        }

        ///========================================================================
        /// DPC.BatchParser.ParseCommand.
        ///========================================================================
        private Command ParseCommand(XmlNode commandNode)
        {
            //Create new command object.
            Command command = new Command();

            // Attributes are read first, then child nodes. Type, PropertyId, Filename and
            // Description are matched by exact, case-sensitive attribute names, and unknown
            // attributes are ignored. Condition children are added in order, and a Property child
            // becomes the root property. A command without a Type attribute keeps the enum default
            // NoCommand.
            try
            {
                //Parse command.
                foreach (XmlAttribute attribute in commandNode.Attributes)
                {
                    //Parse attributes.
                    switch (attribute.Name)
                    {
                        // An empty Type is rejected here. Any other value is lower-cased first, so
                        // "SET" and "Set" both give Set.
                        case m_typeAttributeName:
                            //Attribute type.

                            if (attribute.Value.Equals(String.Empty))
                            {
                                //Attribute value is empty.
                                throw new Exception("Command type is empty.");
                            }
                            else
                            {
                                //A value was give to the Command type attribute.
                                switch (attribute.Value.ToLower())
                                {
                                    // The case labels are lowercase because the value is
                                    // lower-cased before the switch; a value not listed throws.
                                    case "append":
                                        command.Type = Command.CommandType.Append;
                                        break;
                                    case "get":
                                        command.Type = Command.CommandType.Get;
                                        break;
                                    case "set":
                                        command.Type = Command.CommandType.Set;
                                        break;
                                    case "sign":
                                        command.Type = Command.CommandType.Sign;
                                        break;
                                    case "erase":
                                        command.Type = Command.CommandType.Erase;
                                        break;
                                    // "none" comes from the constant that SavePropertiesToFile
                                    // writes as the Type of every saved command, so saved files
                                    // parse back as None commands.
                                    case m_commandTypeValue:
                                        command.Type = Command.CommandType.None;
                                        break;
                                    case "uuid":
                                        command.Type = Command.CommandType.Uuid;
                                        break;
                                    case "truncate":
                                        command.Type = Command.CommandType.Truncate;
                                        break;
                                    case "rebuild":
                                        command.Type = Command.CommandType.Rebuild;
                                        break;
                                    default:
                                        //Unexpected command type.
                                        throw new Exception("Unidentified command type detected.");
                                }
                            }
                            break;

                        // Any "/" switches to path mode: "/1/4/12" and "1/4/12" both give [1, 4,
                        // 12]. Without a slash, the whole value must be one ushort, so "70000" or
                        // "abc" throws.
                        case m_propertyIDAttributeName:
                            //Attribute PropertyId.
                            ushort propertyId = 0;
                            ushort[] propertyIDPath = null;
                            string[] idPathParts = null;

                            if (attribute.Value.Contains("/"))
                            {
                                //Assume ID path was defined.
                                command.UseIDPath = true;
                                char[] split = new char[] { '/' };

                                // RemoveEmptyEntries drops the empty piece before a leading slash
                                // and between doubled slashes, so "1//4" yields [1, 4].
                                idPathParts = attribute.Value.Split(split, StringSplitOptions.RemoveEmptyEntries);
                                propertyIDPath = new ushort[idPathParts.Length];

                                for (int i = 0; i < idPathParts.Length; ++i)
                                {
                                    // TryParse writes each entry straight into the array. A piece
                                    // outside 0–65535 or with non-digits aborts the whole command.
                                    if (!ushort.TryParse(idPathParts[i], out propertyIDPath[i]))
                                    {
                                        throw new Exception("Failed to parse command PropertyId path.");
                                    }
                                }
                            }
                            else
                            {
                                //Use ID of the property.
                                command.UseIDPath = false;

                                if (!ushort.TryParse(attribute.Value, out propertyId))
                                {
                                    throw new Exception("Failed to parse command PropertyId.");
                                }
                            }

                            //Set ID or ID path.
                            if (command.UseIDPath)
                            {
                                // UseIDPath is set before ID or IDPath because Command's getters
                                // throw when the other mode is active. The setters themselves do
                                // not check the mode.
                                command.IDPath = propertyIDPath;
                            }
                            else
                            {
                                command.ID = propertyId;
                            }
                            break;

                        case m_filenameAttributeName:
                            //Attribute Filename.
                            command.Filename = attribute.Value;
                            break;                            

                        case m_descriptionAttributeName:
                            //Attribute Description.
                            command.Description = attribute.Value;
                            break;

                        // Unknown attributes, including prefixed ones such as xsi attributes, are
                        // skipped without error.
                        default:
                            //Unexpected attribute found in Command element.
                            break;
                    }
                }

                //Parse child nodes.
                foreach (XmlNode childNode in commandNode.ChildNodes)
                {
                    //Skip comments.
                    if (childNode.NodeType == XmlNodeType.Comment) continue;

                    //Handle tags.
                    string nodeName = RemoveNSFromNodeName(childNode.Name);

                    // Names are compared after prefix removal; children other than Condition and
                    // Property are ignored.
                    if (nodeName == m_conditionNodeName)
                    {
                        //Node Condition.
                        command.Conditions.Add(this.ParseCondition(childNode));
                    }

                    // Each Property child overwrites RootProperty, so if there are several only
                    // the last is kept.
                    if (nodeName == m_propertyNodeName)
                    {
                        //Node Property.
                        command.RootProperty = this.ParseProperty(childNode);
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to parse command. " + ex.Message);
            }
            return command;
        }

        ///========================================================================
        /// DPC.BatchParser.ParseCondition.
        ///========================================================================
        private Condition ParseCondition(XmlNode conditionNode)
        {
            // All attributes are collected into locals first. Then negation is applied, the
            // required PropertyId is checked, and the Condition is built through the ID or path
            // constructor. Finally Pattern, Response and an optional Property child are attached.
            try
            {
                //Parse attributes.
                Condition.ConditionType conditionType = Condition.ConditionType.NoCondition;
                string propertyIDAttribute = String.Empty;
                string[] propertyIDPathAttributeArray = null; //As string array.
                ushort[] propertyIDPath = null; //As ushort array.
                ushort propertyIDAttributeInt = 0;
                bool propertyIDAttributeFound = false;
                // Null means there was no Negate attribute, which is treated the same as false.
                bool? negate = null;
                // NoResponse marks an absent attribute; only other values are copied onto the
                // condition.
                Condition.ResponseType responseType = Condition.ResponseType.NoResponse;
                string pattern = String.Empty;

                foreach (XmlAttribute attribute in conditionNode.Attributes)
                {
                    //Parse attributes.
                    switch (attribute.Name)
                    {
                        // Type values are case-sensitive here, unlike command types. A value
                        // outside the three listed leaves the type at NoCondition, and only an
                        // empty value throws.
                        case m_typeAttributeName:
                            //Attribute type.
                            switch (attribute.Value)
                            {
                                case "exists":
                                    conditionType = Condition.ConditionType.Exists;
                                    break;
                                case "equals":
                                    conditionType = Condition.ConditionType.Equals;
                                    break;
                                case "matches":
                                    conditionType = Condition.ConditionType.Match;
                                    break;
                                case "":
                                    throw new Exception("Condition type not found.");
                            }
                            break;

                        // Same path rules as for commands. Path mode stores the ushort array,
                        // while single mode keeps the original text for conversion when the
                        // Condition is built.
                        case m_propertyIDAttributeName:
                            //Attribute PropertyId.
                            if (attribute.Value.Contains("/"))
                            {
                                //Path was detected.
                                char[] split = new char[] { '/' };

                                propertyIDPathAttributeArray = attribute.Value.Split(split, StringSplitOptions.RemoveEmptyEntries);
                                propertyIDPath = new ushort[propertyIDPathAttributeArray.Length];

                                //Parse ushort values.
                                for (int i = 0; i < propertyIDPathAttributeArray.Length; ++i)
                                {
                                    if (!UInt16.TryParse(propertyIDPathAttributeArray[i], out propertyIDPath[i]))
                                    {
                                        //Failed to parse string as ushort.
                                        throw new Exception("Failed to parse command PropertyId path.");
                                    }
                                }
                            }
                            else
                            {
                                //Only property ID is defined.
                                if (!UInt16.TryParse(attribute.Value, out propertyIDAttributeInt))
                                {
                                    //Failed to parse string as ushort.
                                    throw new Exception("Failed to parse command PropertyId.");
                                }
                                // Kept as text and converted again with Convert.ToUInt16 later;
                                // the TryParse above has already shown that it fits in a ushort.
                                propertyIDAttribute = attribute.Value;
                            }
                            // Set in both branches, so the required-attribute check after the loop
                            // covers path and single IDs alike.
                            propertyIDAttributeFound = true;
                            break;

                        case m_negateAttributeName:
                            //Attribute Negate.
                            switch (attribute.Value)
                            {
                                case m_negateTrueValue:
                                    negate = true;
                                    break;

                                case m_negateFalseValue:
                                    negate = false;
                                    break;

                                default:
                                    //Unexpected negate value.
                                    throw new Exception("Unidentified negate value detected in Condition element.");
                            }
                            break;

                        case m_responseAttributeName:
                            //Attribute Response.
                            switch (attribute.Value)
                            {
                                case m_responseTypeError:
                                    responseType = Condition.ResponseType.Error;
                                    break;

                                case m_responseTypeNone:
                                    responseType = Condition.ResponseType.None;
                                    break;

                                case m_responseTypeWarning:
                                    responseType = Condition.ResponseType.Warning;
                                    break;

                                default:
                                    //Unexpected response type.
                                    throw new Exception("Unidentified response value detected in Condition element.");
                            }
                            break;

                        case m_patternAttributeName:
                            //Attribute Pattern.
                            pattern = attribute.Value;
                            break;

                        default:
                            //Unexpected attribute found in Condition element.
                            break;
                    }
                }

                //Handle negate.
                if (negate != null)
                {
                    // Negation maps Equals to NotEqual, Exists to NotExist and Match to NotMatch.
                    // NoCondition is left as it is.
                    if (negate.Value == true)
                    {
                        switch (conditionType)
                        {
                            case Condition.ConditionType.Equals:
                                conditionType = Condition.ConditionType.NotEqual;
                                break;

                            case Condition.ConditionType.Exists:
                                conditionType = Condition.ConditionType.NotExist;
                                break;

                            case Condition.ConditionType.Match:
                                conditionType = Condition.ConditionType.NotMatch;
                                break;
                        }
                    }
                }

                //Handle property ID parsing.
                if (!propertyIDAttributeFound)
                {
                    // Checked after the attribute loop, so attribute order does not matter.
                    throw new Exception("Condition PropertyId not found.");
                }

                Condition condition;

                // propertyIDPath is non-null only when the value contained "/". This picks the
                // constructor, and so whether the condition answers ID or IDPath.
                if (propertyIDPath == null)
                {
                    condition = new Condition(conditionType, Convert.ToUInt16(propertyIDAttribute));
                }
                else
                {
                    condition = new Condition(conditionType, propertyIDPath);
                }

                //Check if pattern was defined.
                if (pattern != String.Empty)
                {
                    // An empty Pattern attribute and an absent one both leave Condition.Pattern
                    // null.
                    condition.Pattern = pattern;
                }

                //Check if response was defined.
                if (responseType != Condition.ResponseType.NoResponse)
                {
                    condition.Response = responseType;
                }

                //Check if condition has a property defined.
                if (conditionNode.HasChildNodes)
                {
                    //Condition nodes can have only one child.
                    foreach (XmlNode childNode in conditionNode.ChildNodes)
                    {
                        // Every non-comment child must be a Property, and any other element
                        // throws. If there are several Property children, each replaces the
                        // previous one.
                        if (childNode.NodeType != XmlNodeType.Comment)
                        {
                            string nodeName = RemoveNSFromNodeName(childNode.Name);

                            if (nodeName.Equals(m_propertyNodeName))
                            {
                                //Parse condition property.
                                condition.Property = ParseProperty(childNode);
                            }
                            else
                            {
                                throw new Exception("Unexpected node name " + nodeName + " found from the Condition node.");
                            }
                        }
                    }
                }

                return condition;
            }
            catch(Exception ex)
            {
                // The prefix places condition failures inside the enclosing command's message.
                throw new Exception("Failed to parse condition. " + ex.Message);
            }
        }

        ///========================================================================
        /// DPC.BatchParser.ParseProperty.
        ///========================================================================
        private Property ParseProperty(XmlNode propertyNode)
        {
            // Reads the PropertyId, Name, Length and Description attributes, then walks the
            // children. A List or ProtectedList child makes this a list property, and its
            // non-comment children are parsed recursively as child properties. Any other child is
            // a data element, handed to ParsePropertyData together with the Length value.
            // Attributes are read before children so that the length is known when data elements
            // are checked.
            try
            {
                //Init property.
                Property property = new Property();

                //Init variables.
                ushort length;
                // Zero stands for no Length attribute, and also for Length="0". Either way it
                // turns off the length check in ParsePropertyData.
                ushort finalPropertyLength = 0;

                //Read the xml file.
                foreach (XmlAttribute attribute in propertyNode.Attributes)
                {
                    //Parse different attributes.
                    switch (attribute.Name)
                    {
                        // Parsed into the shared length local and then copied into ID.
                        // PropertyId="12" gives ID 12, while "-1" throws.
                        case m_propertyIDAttributeName:
                            //Parse ProperyId attribute.
                            length = 0;

                            if (!UInt16.TryParse(attribute.Value, out length))
                            {
                                //Failed to convert XML defined property id to int.
                                throw new Exception("Failed to convert PropertyId value " + attribute.Value + " to UInt16.");
                            }
                            else
                            {
                                //Set property id.
                                property.ID = length;
                            }
                            break;

                        case m_nameAttributeName:
                            //Parse Name attribute.
                            property.Name = attribute.Value;
                            break;

                        case m_lengthAttributeName:
                            //Parse Length attribute.
                            length = 0;

                            // Length="8" sets XMLLength to 8, and the same value is passed on to
                            // be compared with Elements times the entry size.
                            if (!UInt16.TryParse(attribute.Value, out length))
                            {
                                //Failed to convert XML defined length to int.
                                throw new Exception("Failed to convert Length value " + attribute.Value + " to UInt16.");
                            }
                            else
                            {
                                //Set property Length.
                                finalPropertyLength = property.XMLLength = length;
                            }
                            break;

                        case m_descriptionAttributeName:
                            //Parse the Description attribute.
                            property.Description = attribute.Value;
                            break;

                        default:
                            //Unexpected attribute found in Property element.
                            break;
                    }
                }

                //Process child nodes.
                if (propertyNode.HasChildNodes)
                {
                    //Loop through child nodes.
                    foreach (XmlNode childNode in propertyNode.ChildNodes)
                    {
                        // The list element's own name is passed to the converter as a type name.
                        // Each non-comment list item is parsed as a Property and gets this
                        // property as Parent. Several data elements each call ParsePropertyData,
                        // so the type comes from the last one and data entries accumulate.
                        if (childNode.NodeType != XmlNodeType.Comment)
                        {
                            //Remove namespace from node name.
                            string childNodeName = RemoveNSFromNodeName(childNode.Name);

                            //Handle list based nodes.
                            if (childNodeName.Equals(m_protectedListNodeName) || childNodeName.Equals(m_listNodeName))
                            {
                                //Save type.
                                property.Type = (ushort)m_IECTypeConverter.GetIECNumber(childNodeName);

                                //Add list properties.
                                foreach (XmlNode listChildNode in childNode.ChildNodes)
                                {
                                    //Skip comments.
                                    if (listChildNode.NodeType != XmlNodeType.Comment)
                                    {
                                        //Parse the list child.
                                        Property listProperty = ParseProperty(listChildNode);

                                        //Save parent.
                                        listProperty.Parent = property;

                                        //Add the list property as child.
                                        property.AddChild(listProperty);
                                    }
                                }
                            }
                            else
                            {
                                //Normal, non list based node.
                                ParsePropertyData(ref property, childNode, finalPropertyLength);
                            }
                        }
                    }
                }

                // The returned property owns its whole subtree; list items link back to it through
                // Parent.
                return property;
            }
            catch (Exception ex)
            {
                // Nested list properties add one such prefix per level, so deep failures show the
                // nesting depth.
                throw new Exception("Failed to parse Property. " + ex.Message);
            }
        }

        ///========================================================================
        /// DPC.BatchParser.ParsePropertyData.
        ///========================================================================
        private void ParsePropertyData(ref Property parent, XmlNode node, ushort length)
        {
            // Sets parent's Type from the data element's name and copies Multiple when present.
            // When Elements is present, it also derives XMLLength from it. Then it appends data:
            // one entry per child of an array element, each child required to be of the array's
            // entry type, or the element's whole inner text for any other type.
            try
            {
                // Returns without changing parent when handed a comment node.
                if (node.NodeType == XmlNodeType.Comment) return;

                //Get node name.
                string nodeName = RemoveNSFromNodeName(node.Name);

                //Handle Multiple attribute.
                XmlAttribute multipleAttribute = node.Attributes[m_multipleAttributeName];

                // Convert.ToByte throws for non-numeric text or values outside 0–255, which aborts
                // the whole property.
                if (multipleAttribute != null)
                {
                    //Save value.
                    parent.Multiple = Convert.ToByte(multipleAttribute.Value);
                }

                //Save type.
                parent.Type = (ushort)m_IECTypeConverter.GetIECNumber(nodeName);

                //Check if Elements attribute is defined.
                XmlAttribute attributeElements = node.Attributes[m_elementsAttributeName];

                // Example: Elements="4" on a word array multiplies 4 by the size of one word
                // entry. If that size is 2 the result is 8, and Length="6" would then throw
                // "Property length mismatch, 4*2=8, given length 6." With no Length given, the
                // computed value is stored as XMLLength.
                if (attributeElements != null)
                {
                    //Calculate data length. Use existing IEC converter methods.
                    ushort calculatedLength = (ushort)(Convert.ToUInt16(attributeElements.Value) * m_IECTypeConverter.GetIECSize(m_IECTypeConverter.GetSubType(parent.Type)));

                    //If length was passed as a method argument, validate it.
                    if ((length != 0) && (calculatedLength != length))
                    {
                        //Calculated length and defined length mismatch.
                        throw new Exception("Property length mismatch, " +
                            attributeElements.Value + "*" +
                            m_IECTypeConverter.GetIECSize(m_IECTypeConverter.GetSubType(parent.Type)) + "=" + calculatedLength +
                            ", given length " + length + ".");
                    }
                    else
                    {
                        //Save calculated length.
                        parent.XMLLength = calculatedLength;
                    }
                }

                // Each non-comment child's type number is compared with the sub type of the
                // array's type number, so inside a byte array only children whose name the
                // converter maps to the byte type pass. Entries are stored as raw inner text, in
                // document order.
                if (IsThisArrayNode(nodeName))
                {
                    //Loop through array.
                    foreach (XmlNode dataNode in node)
                    {
                        //Ignore comments.
                        if (dataNode.NodeType == XmlNodeType.Comment) continue;
                        
                        //Save data.
                        string dataNodeName = RemoveNSFromNodeName(dataNode.Name);

                        //Check if sub type exists in IEC converter.
                        if (m_IECTypeConverter.GetIECNumber(dataNodeName) != m_IECTypeConverter.GetSubType(m_IECTypeConverter.GetIECNumber(nodeName)))
                        {
                            //Invalid sub type detected.
                            throw new Exception("Invalid node " + dataNodeName + " in array " + nodeName + ".");
                        }

                        //Save innertext to data list.
                        parent.AddData(dataNode.InnerText);
                    }
                }
                else
                {
                    //Non array node.
                    //Save innertext to data list.
                    parent.AddData(node.InnerText);
                }
            }
            catch (Exception ex)
            {
                // Wrapped once more by ParseProperty, so the message names both levels.
                throw new Exception("Failed to parse property data. " + ex.Message);
            }
        }

        ///========================================================================
        /// DPC.BatchParser.IsThisArrayNode.
        ///========================================================================
        private bool IsThisArrayNode(String nodeName)
        {
            // Exact, case-sensitive comparison against the seven array type names. Any other name,
            // list names included, counts as non-array.
            foreach (string item in m_arrayNodeNames)
            {
                if (item.Equals(nodeName)) return true;
            }
            return false;
        }

        ///========================================================================
        /// DPC.RemoveNSFromNodeName.
        ///========================================================================
        private string RemoveNSFromNodeName(string nodeName)
        {
            //Remove namespace from an XML node name.
            //Example. 'vn:node' would return 'node'.

            //Remove namespace from node name.
            int index = nodeName.IndexOf(":");

            // Splits at the first colon only: "vn:Property" gives "Property" and "a:b:c" gives
            // "b:c". A name without a colon is returned unchanged.
            if (index == -1)
            {
                //No namespace found.
                return nodeName;
            }

            //Return node name without namespace.
            //Get substring after ':'.
            string parsedNodeName = nodeName.Substring(index + 1);

            return parsedNodeName;
        }

        ///========================================================================
        /// DPC.BatchParser.InitializeXMLDocument
        ///========================================================================
        private void InitializeXMLDocument(ref XmlTextWriter writer)
        {
            // Writes the XML declaration and opens the root Batch element with the vn prefix. It
            // declares the vn and xsi namespaces and sets xsi:schemaLocation. The root stays open;
            // SavePropertiesToFile closes it after all commands are written.
            try
            {
                //Write start document.
                writer.WriteStartDocument();

                //Start main node 'Batch' with welvovia prefix.
                writer.WriteStartElement(m_vnNamespacePrefix, m_batchNodeName, m_vnNamespaceValue);

                //Write xml namespace attributes.
                writer.WriteAttributeString(m_xmlns, m_vnNamespacePrefix, null, m_vnNamespaceValue);
                writer.WriteAttributeString(m_xmlns, m_xsiNamespacePrefix, null, m_xsiNamespaceValue);
                // The schemaLocation value is the namespace URI, one space, then the schema file
                // name, the pair form that attribute uses.
                writer.WriteAttributeString(m_xsiNamespacePrefix, m_schemaLocationPrefix, null, m_vnNamespaceValue + " " + m_schemaLocationValue);
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to initialize XML document. " + ex.Message);
            }
        }

        ///========================================================================
        /// DPC.BatchParser.AddProperty.
        ///========================================================================
        private void AddProperty(ref XmlTextWriter writer, Property property)
        {
            // Writes one Property element with PropertyId and Length attributes, then a data or
            // type element chosen by the property's type, then its child properties recursively.
            // Name, Description and Multiple are not written. Passing null as the namespace makes
            // the vn prefix resolve to the namespace declared on the root.
            try
            {
                //Add new property into file.
                writer.WriteStartElement(m_vnNamespacePrefix, m_propertyNodeName, null);

                //Add attributes.
                writer.WriteAttributeString(m_propertyIDAttributeName, property.ID.ToString());
                writer.WriteAttributeString(m_lengthAttributeName, property.XMLLength.ToString());

                //Create temporary IEC type converter.
                CommUtils.IECTypeConverter converter = new CommUtils.IECTypeConverter();

                //Properties in data are formed differently
                switch (property.Type)
                {
                    // Array types get one wrapper element named after the array type, with one
                    // child per data entry named after the entry type. For example, data ["1",
                    // "2"] in a byte array gives two entry elements holding 1 and 2.
                    case (ushort)CommUtils.IEC61131Types.t_word_arr:
                    case (ushort)CommUtils.IEC61131Types.t_byte_arr:
                    case (ushort)CommUtils.IEC61131Types.t_bool_arr:
                    case (ushort)CommUtils.IEC61131Types.t_int_arr:
                    case (ushort)CommUtils.IEC61131Types.t_dint_arr:
                    case (ushort)CommUtils.IEC61131Types.t_dword_arr:
                    case (ushort)CommUtils.IEC61131Types.t_sint_arr:
                        //Data is array-like ("array properties").

                        //Add parent type tag.
                        writer.WriteStartElement(m_vnNamespacePrefix, converter.GetIECName(property.Type), null);

                        //Add data to the type tag.
                        //Create child tag for every element in the array.
                        foreach (string data in property.DataList)
                        {
                            writer.WriteElementString(m_vnNamespacePrefix, converter.GetIECName(converter.GetSubType(property.Type)), null, data);
                        }

                        //Close the datatype tag.
                        writer.WriteEndElement();
                        break;

                    // List types open an element that stays open. The WriteEndElement in the
                    // children block below closes it, before the Property element itself is
                    // closed.
                    case (ushort)CommUtils.IEC61131Types.t_list:
                    case (ushort)CommUtils.IEC61131Types.t_list_prot:
                        //List based data.
                        writer.WriteStartElement(m_vnNamespacePrefix, converter.GetIECName(property.Type), null);
                        break;

                    // t_none writes an empty element named after the type, carrying no data.
                    case (ushort)CommUtils.IEC61131Types.t_none:
                        //Add type tag.
                        writer.WriteElementString(m_vnNamespacePrefix, converter.GetIECName(property.Type), null, "");
                        break;

                    // Scalar types write one element holding only the first data entry; further
                    // entries are dropped. With no data, no type element appears at all.
                    default:
                        //Array-like properties are handled differently due to limitations on schema definition.
                        if (property.DataList.Count > 0)
                        {
                            //Add type tag.
                            writer.WriteElementString(m_vnNamespacePrefix, converter.GetIECName(property.Type), null, property.DataList[0]);
                        }
                        break;
                }

                //Deeper in the property tree.
                //Add if it has child or children.
                if (property.Children.Count > 0)
                {
                    //Add child properties.
                    foreach (Property childProperty in property.Children)
                    {
                        //AddEndOfListProperties work will have messed with the list end property storing
                        //so don't add that to the xml
                        if (childProperty.Type != (ushort)(CommUtils.IEC61131Types.t_list_end))
                        {
                            // Each recursive call writes the child's complete Property element
                            // inside the still-open list element.
                            AddProperty(ref writer, childProperty);
                        }
                    }

                    //List Property must end.
                    //Close 'level-tag', ie. list.
                    writer.WriteEndElement();
                }

                //Close tag.
                writer.WriteEndElement();
            }
            catch (Exception ex)
            {
                // The property ID in the message locates the failing node; nested failures repeat
                // this prefix once per level.
                throw new Exception("Failed to add Property (ID " + property.ID.ToString() + "). " + ex.Message);
            }
        }

        ///========================================================================
        /// DPC.BatchParser.AddEndOfLists
        ///========================================================================
        private void AddEndOfLists(Property property)
        {
            // Walks the property tree and appends an EndOfListProperty to a list property whose
            // last child is not already one. It does the same for every non-marker child that has
            // children, then recurses into those children. A root property that is not a list gets
            // no marker of its own.
            try
            {
                // Commands without a Property child pass a null root, so null simply ends the
                // walk.
                if (property == null)
                {
                    return;
                }

                if (property.Type == (uint)CommUtils.IEC61131Types.t_list || property.Type == (uint)CommUtils.IEC61131Types.t_list_prot)
                {
                    // An empty list gets a marker as its only child. That marker then passes the
                    // check below, so no second marker is added.
                    if (property.Children.Count == 0)
                    {
                        property.Children.Add(new EndOfListProperty(property));
                    }

                    // A marker is added only when the last child is not one already; children [A,
                    // B] become [A, B, end].
                    if (!(property.Children[property.Children.Count - 1] is EndOfListProperty))
                    {
                        property.Children.Add(new EndOfListProperty(property));
                    }
                }

                // Only children that have children of their own get a marker here and are
                // descended into; leaf children are left alone.
                foreach(Property child in property.Children)
                {
                    if (!(child is EndOfListProperty) && child.Children.Count > 0)
                    {
                        // The marker is added before the recursive call, so inside that call a
                        // list child already ends with a marker and the check above adds none.
                        child.Children.Add(new EndOfListProperty(child));
                        AddEndOfLists(child);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while adding markers reaches ParseBatchFile with this prefix.
                throw new Exception("Failed to add EndOfList properties. " + ex.Message);
            }
        }

        ///========================================================================
        /// DPC.ParseBatchFile.
        ///========================================================================
        public List<Command> ParseBatchFile(string filePath)
        {
            //Parse batch file.

            try
            {
                //Validate file type and structure.
                ValidateBatchFile(filePath);

                //Init xml document.
                XmlDocument xmlDoc = new XmlDocument();

                //Do not resolve external entities.
                xmlDoc.XmlResolver = null;

                //Load file.
                xmlDoc.Load(filePath);

                //Parse xml doc.
                XmlNode rootNode = xmlDoc.DocumentElement;

                // Schema validation runs before the document is loaded. Loading uses no resolver,
                // so external resources referenced by the file are not fetched. A root with no
                // children skips parsing and leaves m_commands as it was.
                if (rootNode.HasChildNodes)
                {
                    //Batch node found. Process the file.
                    this.ParseXML(rootNode);
                }

                //Add the EndOfList properties to the property hierarchy
                foreach(Command command in m_commands)
                {
                    // Runs only after every command has been parsed. A command without a Property
                    // child has a null RootProperty, on which AddEndOfLists returns at once.
                    AddEndOfLists(command.RootProperty);
                }

                //Return commands.
                return m_commands;
            }
            catch (Exception ex)
            {
                // The file path is added to the message, so every parse failure names the file.
                throw new Exception("Failed to parse batch file " + filePath + ". " + ex.Message);
            }
        }

        ///========================================================================
        /// DPC.SavePropertiesToFile
        ///========================================================================
        public void SavePropertiesToFile(List<Command> commands, string filePath)
        {
            //This method generates XML file content from given property tree
            //model content. Related to data gathering function.
            //Creates a working XML batch file that can be used to test onlind
            //controller programming.
            XmlTextWriter writer = null;
            // Writes each command as a Command element with Type "none" and an optional PropertyId
            // taken from the root property's parent. Its property tree follows via AddProperty,
            // all under the root element opened by InitializeXMLDocument. Command types,
            // conditions, filenames and descriptions are not written.
            try
            {
                // An empty string is rejected here; paths are split on backslash only.
                if (filePath == String.Empty)
                {
                    //Missing file path.
                    throw new Exception("No filepath defined.");
                }

                // A bare name such as "batch.xml" becomes ".\\batch.xml", so LastIndexOf finds a
                // separator and the directory part is ".". Without one, Substring would get a
                // negative length. "out\\run\\batch.xml" yields "out\\run", which CreateDirectory
                // makes along with any missing parents.
                if (!filePath.Contains("\\"))
                {
                    //Append current directory to the target file.
                    filePath = ".\\" + filePath;
                }

                //Strip file name from path.
                string directory = filePath.Substring(0, filePath.LastIndexOf("\\"));

                //Check if directory exists.
                if (!System.IO.Directory.Exists(directory))
                {
                    //Create directory.
                    System.IO.Directory.CreateDirectory(directory);
                }

                //Create writer.
                writer = new XmlTextWriter(filePath, System.Text.Encoding.UTF8); //Create writer.

                // Indentation only adds whitespace between elements; parsing does not depend on
                // it.
                writer.Formatting = Formatting.Indented;

                //Create and start document.
                this.InitializeXMLDocument(ref writer);

                //Loop through all commands.
                foreach (Command command in commands)
                {
                    //Add write command node.
                    writer.WriteStartElement(m_vnNamespacePrefix, m_commandNodeName, m_vnNamespaceValue);

                    //Attribute type (Get/Set).
                    writer.WriteAttributeString(m_typeAttributeName, m_commandTypeValue);

                    //Attribute parent ID of root node (left out where it has no parent: an empty one doesn't parse back).
                    string parentId = String.Empty;

                    // Only the root property's parent is consulted. On parsing, this attribute
                    // becomes the command's single PropertyId.
                    if (command.RootProperty.Parent != null)
                    {
                        parentId = command.RootProperty.Parent.ID.ToString();
                    }
                    if (parentId != String.Empty)
                        writer.WriteAttributeString(m_propertyIDAttributeName, parentId);

                    //Save new properties.
                    this.AddProperty(ref writer, command.RootProperty);

                    //Close batch command node.
                    writer.WriteEndElement();
                }

                //Close batch node.
                writer.WriteEndElement();

                //Flush and close.
                writer.Flush();
                // Closing releases the file. On failure the catch closes it instead, and whatever
                // was already written stays in the file.
                writer.Close();
            }
            catch (Exception ex)
            {
                //Release the file.
                if (writer != null)
                    writer.Close();
                // The inner message is kept but the exception type is not; callers see only a
                // plain Exception.
                throw new Exception("Failed to save root Property into file. " + ex.Message);
            }
        }
    }
}
