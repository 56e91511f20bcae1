/*
 * Extension helpers that turn an object into XML text without an XML declaration, and XML text
 * back into an object of a given type, through XmlSerializer.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace BelviLix.Plugins
{
    public static class XmlSerializeUtils
    {
        public static string SerializeObject(this object obj, object extra = null)
        {
            var serializer = new XmlSerializer(obj.GetType());
            using (var text = new StringWriter())
            {
                // The writer is disposed before the text is read, so its buffered output reaches
                // the StringWriter.
                using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(writer, obj);
                }

                return text.ToString();
            }
        }

        public static T DeserializeObject<T>(string xml, object extra)
        {
            return (T)DeserializeObject(xml, typeof(T));
        }

        public static object DeserializeObject(this string xml, Type type)
        {
            using (var reader = new StringReader(xml))
            {
                return new XmlSerializer(type).Deserialize(reader);
            }
        }
    }
}
