using System;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using System.IO;

namespace BraroRio.Utility
{
    /// <summary>
    /// Reads and writes objects as XML.
    /// </summary>
    public static class XMLReaderWriter
    {
        /// <summary>
        /// Serializes an object to XML
        /// </summary>
        /// <param name="dataToSerialize">Object that needs to be serialized</param>
        /// <returns>XML string or null</returns>
        public static string Serialize(object dataToSerialize)
        {
            // Null input yields null instead of throwing. Save relies on this and writes nothing.
            if (dataToSerialize == null)
                return null;
            using (StringWriter stringwriter = new StringWriter())
            {
                // Uses the runtime type, not the declared type, so a derived object is serialized
                // with its own members.
                XmlSerializer serializer = new XmlSerializer(dataToSerialize.GetType());
                serializer.Serialize(stringwriter, dataToSerialize);
                return stringwriter.ToString();
            }
        }
 
        /// <summary>
        /// Deserializes XML into an object
        /// </summary>
        /// <typeparam name="T">Type of Object</typeparam>
        /// <param name="xmlText">XML string</param>
        /// <returns>Typed object</returns>
        public static T Deserialize<T>(string xmlText)
        {
            // Null, empty or whitespace-only text yields default(T): null for reference types,
            // zero values for structs.
            if (String.IsNullOrWhiteSpace(xmlText)) return default(T);
            using (StringReader stringReader = new StringReader(xmlText))
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                return (T)serializer.Deserialize(stringReader);
            }
        }
 
        /// <summary>
        /// Serializes an object into an XML file
        /// </summary>
        /// <param name="dataToSerialize">Object that needs to be serialized</param>
        /// <param name="fileName">Target file</param>
        public static void Save(object dataToSerialize, string fileName)
        {
            XmlDocument configDoc = new XmlDocument();
            string newConfig = string.Empty;
 
            newConfig = XMLReaderWriter.Serialize(dataToSerialize);
            // When Serialize returns null or empty, no file is created or overwritten.
            if (!string.IsNullOrEmpty(newConfig))
            {
                configDoc.LoadXml(newConfig);
                configDoc.Save(fileName);
            }
        }
 
        public static T Load<T>(string fileName)
        {
            // Throws if the file is missing. An empty or whitespace-only file ends in default(T),
            // not an exception.
            string configData = File.ReadAllText(fileName);
            if (!string.IsNullOrEmpty(configData))
            {
                return XMLReaderWriter.Deserialize<T>(configData);
            }
            else
                return default(T);
        }
 
    }
}
