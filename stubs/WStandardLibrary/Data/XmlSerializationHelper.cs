// Replaces the maker's WStandardLibrary, which is not available: XML serialization of the packets.
using System.IO;
using System.Xml.Serialization;

namespace WStandardLibrary.Data.Serialization
{
    public static class XmlSerializationHelper
    {
        public static byte[] SerializeToXML<T>(T value)
        {
            using (var stream = new MemoryStream())
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
                return stream.ToArray();
            }
        }

        public static T DeserializeFromXml<T>(byte[] data)
        {
            using (var stream = new MemoryStream(data))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }
}
