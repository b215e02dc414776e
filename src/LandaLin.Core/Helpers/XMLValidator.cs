using System.IO;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

namespace LandaLin.Core.Helpers
{
    public static class XMLValidator
    {
        /// <summary>
        /// Reads a document into its schema class. With validate, the document is also checked against the XML
        /// schema it names (xsi:schemaLocation or an inline schema). Throws on a malformed or invalid document.
        /// </summary>
        public static T FromXML<T>(string xml, bool validate)
        {
            var settings = new XmlReaderSettings();
            if (validate)
            {
                settings.ValidationType = ValidationType.Schema;
                settings.ValidationFlags |= XmlSchemaValidationFlags.ProcessInlineSchema | XmlSchemaValidationFlags.ProcessSchemaLocation
                    | XmlSchemaValidationFlags.ReportValidationWarnings;
            }
            using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }
    }
}
