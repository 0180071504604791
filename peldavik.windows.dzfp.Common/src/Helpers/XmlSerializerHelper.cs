/*
 * Converts between objects and XML text with XmlSerializer. Empty input deserializes to default,
 * and output leaves out namespace declarations.
 */
using System.IO;
using System.Xml.Serialization;

namespace peldavik.windows.dzfp.Common.Helpers
{
    /// <summary>
    /// xml与对象的转换
    /// </summary>
    public static class XmlSerializerHelper
    {
        /// <summary>
        /// xml转对象，xml为空时返回null
        /// </summary>
        public static T DeserializeToObject<T>(string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                return default(T);
            }
            using (var reader = new StringReader(xml))
            {
                // XML that is malformed or whose root does not fit T makes Deserialize throw; it
                // is not caught here.
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
            }
        }

        /// <summary>
        /// 对象转xml（不带命名空间）
        /// </summary>
        public static string SerializeToXml<T>(T obj)
        {
            var ns = new XmlSerializerNamespaces();
            // An empty prefix mapped to an empty namespace stops the serializer from writing its
            // default xsi and xsd declarations on the root.
            ns.Add("", "");
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, obj, ns);
                // StringWriter reports UTF-16, so the XML declaration says utf-16.
                return writer.ToString();
            }
        }
    }
}
