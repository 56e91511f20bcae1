// XML (de)serialisation of the product models, as stored in element metadata.
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace BelviLix.Plugins
{
    public static class XmlSerializeUtils
    {
        // extra: optional Type[] of extra types for the serializer.
        public static string SerializeObject(this object obj, object extra = null)
        {
            var serializer = CreateSerializer(obj.GetType(), extra);
            using (var text = new StringWriter())
            {
                using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
                {
                    serializer.Serialize(writer, obj);
                }

                return text.ToString();
            }
        }

        public static T DeserializeObject<T>(string xml, object extra)
        {
            return (T)Deserialize(xml, typeof(T), extra);
        }

        public static object DeserializeObject(this string xml, Type type)
        {
            return Deserialize(xml, type, null);
        }

        private static object Deserialize(string xml, Type type, object extra)
        {
            using (var reader = new StringReader(xml))
            {
                return CreateSerializer(type, extra).Deserialize(reader);
            }
        }

        private static XmlSerializer CreateSerializer(Type type, object extra)
        {
            return extra is Type[] extraTypes ? new XmlSerializer(type, extraTypes) : new XmlSerializer(type);
        }
    }
}
