/*
 * Turns an XML string into an object of type T with XmlSerializer. Any failure is swallowed and
 * returns default(T), which is null for reference types; both readers are closed in every case.
 */
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace MelsaRa.BuildPE.Core
{
    public static class Serialization
    {
        public static T DeserializeObject<T>(string xmlOfAnObject)
        {
            StringReader stringReader = new StringReader(xmlOfAnObject);
            XmlSerializer mySerializer = new XmlSerializer(typeof(T));
            XmlTextReader xmlReader = new XmlTextReader(stringReader);
            // Stops the reader from resolving external resources that the XML refers to.
            xmlReader.XmlResolver = null;
            try
            {
                return (T)mySerializer.Deserialize(xmlReader);
            }
            catch
            {
            }
            finally
            {
                xmlReader.Close();
                stringReader.Close();
            }
            return default(T);
        }
    }
}
