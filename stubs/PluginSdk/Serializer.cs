// Stand-in for the product maker's utility library: XML serialization of contract objects.
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Evritra.Modern.Utilities.Services
{
    public static class Serializer
    {
        public static string Serialize<T>(T value)
        {
            var settings = new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true };
            using (var text = new StringWriter())
            {
                using (var writer = XmlWriter.Create(text, settings))
                    new XmlSerializer(typeof(T)).Serialize(writer, value);
                return text.ToString();
            }
        }

        // A null or empty string (a command sent without its Parameter) gives default(T).
        public static T Deserialize<T>(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return default(T);
            using (var reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }
}
