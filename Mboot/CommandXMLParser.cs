/*
 * Loads command definitions from an XML file into ScriptCommandFrame templates and hands out
 * independent copies by name or by value. The constructor first streams the whole file through a
 * schema-validating reader, using an XSD embedded in the assembly, and stops at the first problem.
 * It then loads the file again into an XmlDocument and walks it recursively. Each Command element
 * becomes a frame, and each Parameter element becomes a CommandParameter attached to its nearest
 * enclosing Command. m_commands is filled only during construction and only read afterwards;
 * GenerateFrame searches it and returns a deep copy made by binary serialization.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;
using System.Runtime.Serialization.Formatters.Binary;

namespace Mboot
{
    /// <summary>
    /// Parses the ScriptCommands.xml file and populates the commands.
    /// </summary>
    public class CommandXMLParser
    {
        #region Private members

        /// <summary>
        /// ParseCommandsFromXML reads this document, so it is only usable after Load has run in the
        /// constructor.
        /// </summary>
        private XmlDocument m_document = null;
        /// <summary>
        /// Templates are kept in document order, and GenerateFrame returns the first match, so with
        /// duplicate names or values the earlier entry wins.
        /// </summary>
        private List<ScriptCommandFrame> m_commands = new List<ScriptCommandFrame>();

        #endregion Private members

        #region Const strings.
        #region XmlNode names

        /// <summary>
        /// These names are const so they can be case labels in the switch statements, and matching
        /// against them is case-sensitive.
        /// </summary>
        private const string m_rootName = "Commands";
        private const string m_commandName = "Command";
        private const string m_commandNameName = "Name";
        private const string m_commandValueName = "Value";
        private const string m_commandDescriptionName = "Description";
        private const string m_commandVersionName = "Version";
        private const string m_parametersName = "Parameters";
        private const string m_parameterName = "Parameter";
        private const string m_parameterNameName = "Name";
        private const string m_parameterIECTypeName = "IECType";
        private const string m_parameterOffsetName = "Offset";
        private const string m_parameterLengthName = "Length";
        private const string m_parameterDescriptionName = "Description";
        /// <summary>
        /// This is the manifest resource name of the embedded XSD that LoadSchema opens.
        /// </summary>
        private const string m_schemaLocationValue = "Mboot.ScriptCommandDefinitions.xsd";

        #endregion CommandXmlNode names
        #endregion Const strings.

        /// <summary>
        /// Initializes the MBoot xml script command parser and populates information based on the Xml file.
        /// </summary>
        /// <param name="commandFilePath">Path to the Script Command xml file.</param>
        public CommandXMLParser(string commandFilePath)
        {
            // Validation runs before anything is loaded, so an invalid file makes the constructor
            // throw and no commands are parsed.
            ValidateXMLDocument(commandFilePath);
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.XmlResolver = null;
            settings.ProhibitDtd = false;
            // This second reader has no schema attached because the file has already passed
            // validation; the finally block closes it even if Load throws.
            XmlReader reader = XmlReader.Create(commandFilePath, settings);

            m_document = new XmlDocument();
            try
            {
                m_document.Load(reader);
            }
            finally
            {
                reader.Close();
            }

            // Parsing reads m_document, so it must come after Load.
            ParseCommandsFromXML();
        }

        /// <summary>
        /// Validates the XML file.
        /// Throws an exception if validation error occurs.
        /// </summary>
        /// <param name="filePath"></param>
        private void ValidateXMLDocument(string filePath)
        {
            XmlReader reader = null;
            try
            {
                XmlReaderSettings settings = new XmlReaderSettings();
                settings.XmlResolver = null;
                settings.ProhibitDtd = false;

                // The schema is read from the assembly again on every validation.
                settings.Schemas.Add(LoadSchema());
                settings.ValidationType = ValidationType.Schema;
                // The handler throws on any reported validation problem, which ends the Read loop;
                // the catch then wraps that error with a fixed prefix.
                settings.ValidationEventHandler += new ValidationEventHandler(readerSettings_ValidationEventHandler);
                reader = XmlReader.Create(filePath, settings);

                while (reader.Read());
            }
            catch (Exception e)
            {
                // Any exception from loading the schema or reading the file is rethrown as a plain
                // Exception whose message starts with this prefix; the original exception object
                // is not attached.
                throw new Exception("Failed to validate script command definitions. " + e.Message);
            }
            finally
            {
                if (reader != null)
                {
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// Loads the Xml schema for Script Command Definitions and returns an XmlSchema-object.
        /// </summary>
        /// <returns></returns>
        private XmlSchema LoadSchema()
        {
            Assembly thisAssembly = Assembly.GetExecutingAssembly();
            Stream schemaStream = thisAssembly.GetManifestResourceStream(m_schemaLocationValue);
            XmlTextReader schemaReader = new XmlTextReader(schemaStream);

            try
            {
                // SchemaError throws on any schema problem, so a malformed XSD lands in the catch,
                // which closes the reader and rethrows with its own prefix.
                XmlSchema schema = XmlSchema.Read(schemaReader, new ValidationEventHandler(SchemaError));
                schemaReader.Close();
                return schema;
            }
            catch (Exception e)
            {
                if (schemaReader != null)
                {
                    schemaReader.Close();
                }
                throw new Exception("Failed to load XSD schema. Reason: " + e.Message);
            }
        }

        /// <summary>
        /// Parses the Xml-document containing the script command definitions.
        /// </summary>
        private void ParseCommandsFromXML()
        {
            XmlNode rootNode = m_document.DocumentElement;

            if (rootNode.HasChildNodes)
            {
                // The root is passed with a null parent. Its name is not Command, so it falls to
                // the default case and processing continues with its children.
                ProcessChildNodes(null, rootNode);
            }
        }

        /// <summary>
        /// Recursive method which goes through the whole document and stores all found Command-elements and their corresponding Parameter-elements.
        /// </summary>
        /// <param name="parent">The parent ScriptCommandFrame of the given node.</param>
        /// <param name="node">The node which is being processed.</param>
        private void ProcessChildNodes(ScriptCommandFrame parent, XmlNode node)
        {
            ScriptCommandFrame thisFrame = null;
            CommandParameter thisParameter = null;

            // Traversal is depth-first. A Command node creates a frame that becomes the parent for
            // everything beneath it, while the Parameters wrapper and other nodes fall to default
            // and pass the current parent through unchanged. For example, Commands > Command >
            // Parameters > Parameter adds the parameter to that Command's frame.
            switch (node.Name)
            {
                case m_commandName:
                    thisFrame = CreateCommandFrame(node);
                    m_commands.Add(thisFrame);
                    break;

                case m_parameterName:
                    thisParameter = CreateCommandParameter(node);
                    // parent stays null until a Command has been seen on the current path, so a
                    // Parameter must have a Command ancestor for this call to succeed.
                    parent.AddParameter(thisParameter);
                    break;

                default:
                    //Ignore node.
                    break;
            }

            if (node.HasChildNodes)
            {
                if (thisFrame != null)
                {
                    // Only this Command's descendants receive it as parent; its siblings keep the
                    // parent that was passed in.
                    parent = thisFrame;
                }
                foreach (XmlNode childNode in node.ChildNodes)
                {
                    ProcessChildNodes(parent, childNode);
                }
            }
        }

        /// <summary>
        /// Creates a new command frame based on the given xmlnode and returns it.
        /// </summary>
        private ScriptCommandFrame CreateCommandFrame(XmlNode node)
        {
            string name = string.Empty;
            ushort value = 0;

            // Missing attributes keep their defaults, an empty name and value 0, and any attribute
            // not listed here throws.
            foreach (XmlAttribute attribute in node.Attributes)
            {
                switch (attribute.Name)
                {
                    case m_commandNameName:
                        name = attribute.Value;
                        break;
                    case m_commandValueName:
                        // The value is parsed as an unsigned 16-bit integer, so 65535 is accepted
                        // while 70000 or -1 throws.
                        if (!ushort.TryParse(attribute.Value, out value))
                        {
                            throw new Exception("Failed to parse Command value!");
                        }
                        break;
                    case m_commandDescriptionName:
                        //Description attribute. Not needed.
                        break;
                    case m_commandVersionName:
                        //Version attribute. Not needed.
                        break;
                    default:
                        throw new Exception("Unidentified attribute name in Command-element.");
                }
            }

            return new ScriptCommandFrame(name, value);
        }

        /// <summary>
        /// Creates a new parameter based on the given xmlnode and returns it.
        /// </summary>
        private CommandParameter CreateCommandParameter(XmlNode node)
        {
            string name = string.Empty;
            double offset = 0;
            byte IECType = 0;
            ushort length = 0;

            foreach (XmlAttribute attribute in node.Attributes)
            {
                switch (attribute.Name)
                {
                    case m_parameterNameName:
                        name = attribute.Value;
                        break;
                    case m_parameterOffsetName:
                        // The offset is parsed with the en-US number format and NumberStyles.Any,
                        // which also allows thousands separators, a currency symbol and exponent
                        // notation.
                        System.Globalization.CultureInfo provider = new System.Globalization.CultureInfo("en-US", true);
                        if (!double.TryParse(attribute.Value, System.Globalization.NumberStyles.Any, provider.NumberFormat, out offset))
                        {
                            throw new Exception("Failed to parse Parameter offset!");
                        }
                        break;
                    case m_parameterIECTypeName:
                        // The IEC type must fit in a byte, 0 to 255, even though CommandParameter
                        // stores it as a ushort.
                        if (!byte.TryParse(attribute.Value, out IECType))
                        {
                            throw new Exception("Failed to parse Parameter IEC type!");
                        }
                        break;
                    case m_parameterLengthName:
                        // The length accepts 0 to 65535; anything outside that range throws.
                        if (!ushort.TryParse(attribute.Value, out length))
                        {
                            throw new Exception("Failed to parse Parameter length!");
                        }
                        break;
                    case m_parameterDescriptionName:
                        //Description attribute. Not needed.
                        break;
                    default:
                        throw new Exception("Unidentified attribute name in Parameter-element.");
                }
            }

            return new CommandParameter(name, offset, IECType, length);
        }

        private void readerSettings_ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            // Throwing here aborts reader.Read inside ValidateXMLDocument.
            throw new Exception("Validation error: " + e.Message);
        }

        private void SchemaError(object sender, ValidationEventArgs arguments)
        {
            throw new Exception("Schema error: " + arguments.Message);
        }

        /// <summary>
        /// Generates a ScriptCommandFrame from the loaded definitions.
        /// If frame's not found throws an exception.
        /// </summary>
        /// <param name="commandName">The name of the Command-element.</param>
        /// <returns></returns>
        public ScriptCommandFrame GenerateFrame(string commandName)
        {
            // This is a linear search with a case-sensitive ordinal comparison, and the first
            // matching name in document order is copied.
            foreach (ScriptCommandFrame cmd in m_commands)
            {
                if (cmd.Name.Equals(commandName))
                {
                    return MakeACopy(cmd);
                }
            }
            // When no command matches, this throws instead of returning null.
            throw new Exception("Frame not found.");
        }

        /// <summary>
        /// Generates a ScriptCommandFrame from the loaded definitions.
        /// If frame's not found throws an exception.
        /// </summary>
        /// <param name="commandValue">The value of the Command-element.</param>
        /// <returns></returns>
        public ScriptCommandFrame GenerateFrame(ushort commandValue)
        {
            foreach (ScriptCommandFrame cmd in m_commands)
            {
                // The same search is keyed on the numeric command value.
                if (cmd.Value == commandValue)
                {
                    return MakeACopy(cmd);
                }
            }
            throw new Exception("Frame not found.");
        }

        private ScriptCommandFrame MakeACopy(ScriptCommandFrame original)
        {
            // Binary serialization gives a deep copy, so changing parameter values on the returned
            // frame leaves the stored template untouched. This requires ScriptCommandFrame and
            // everything it holds to be serializable.
            BinaryFormatter formatter = new BinaryFormatter();
            MemoryStream stream = new MemoryStream();
            formatter.Serialize(stream, original);
            byte[] buffer = stream.ToArray();
            stream.Write(buffer, 0, buffer.Length);
            // Rewinding to the start lets Deserialize read the serialized frame from its first
            // byte.
            stream.Seek(0, SeekOrigin.Begin);
            return (ScriptCommandFrame)(formatter.Deserialize(stream));
        }
    }
}
