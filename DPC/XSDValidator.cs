using System;
using System.Xml.Schema;
using System.Xml;

namespace DPC
{
    /// <summary>
    /// The XSDValidator allows the validation of an XML configuration file
    /// based on an XML Schema Definition.
    /// </summary>
    public class XSDValidator
    {
        public XSDValidator()
        {
        }

        private XmlSchema LoadSchema(string XSDFilePath)
        {
            XmlTextReader schemaReader = new XmlTextReader(XSDFilePath);
            // With no resolver, no external entities or DTDs referenced from the schema file are
            // fetched.
            schemaReader.XmlResolver = null;
            try
            {
                // SchemaError throws, so the first schema problem aborts the read and ends in the
                // catch below.
                XmlSchema schema = XmlSchema.Read(schemaReader, SchemaError);
                schemaReader.Close();

                return schema;
            }
            catch (Exception ex)
            {
                if (schemaReader != null)
                {
                    schemaReader.Close();
                }
                // Callers always get a plain Exception whose message carries the reason.
                throw new Exception("Failed to load XSD schema. " + ex.Message);
            }
        }

        /// <summary>
        /// Validates an XML file based on an XSD schema.
        /// <example>
        /// For example:
        /// <code>
        /// // Read config from file.
        /// Validate("System.xml", "System.xsd");
        /// </code>
        /// </example>
        /// </summary>
        /// <param name="XMLFilePath">Path to the XML file to be validated.</param>
        /// <param name="XSDFilePath">Path to the XSD file.</param>
        public void Validate(string XMLFilePath, string XSDFilePath)
        {
            try
            {
                XmlTextReader textReader = new XmlTextReader(XMLFilePath);
                // The XML file gets the same rule: nothing it references externally is fetched.
                textReader.XmlResolver = null;
                XmlReaderSettings readerSettings = new XmlReaderSettings();
                readerSettings.Schemas.Add(LoadSchema(XSDFilePath));
                readerSettings.ValidationType = ValidationType.Schema;
                // The handler throws, so validation stops at the first error found.
                readerSettings.ValidationEventHandler += new ValidationEventHandler(readerSettings_ValidationEventHandler);
                XmlReader config = XmlReader.Create(textReader, readerSettings);

                // Reading to the end is what drives validation; no content is kept.
                try
                {
                    while (config.Read()) ;
                }
                finally
                {
                    config.Close();
                    textReader.Close();
                }
            }
            catch (Exception ex)
            {
                // Every failure reaches the caller as "XML validation failed. " plus the inner
                // message, including those raised by the handlers.
                throw new Exception("XML validation failed. " + ex.Message);
            }
        }

        // Xml Schema Validation event handler
        void readerSettings_ValidationEventHandler(object sender, ValidationEventArgs e)
        {
            throw new Exception("Validation error: " + e.Message);
        }
        // Xml Schema event handler
        void SchemaError(object sender, ValidationEventArgs arguments)
        {
            throw new Exception("Schema error: " + arguments.Message);
        }
    }
}
