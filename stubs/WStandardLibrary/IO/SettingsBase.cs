// Replaces the maker's WStandardLibrary, which is not available: settings kept as an XML file.
using System.IO;
using WStandardLibrary.Data.Serialization;

namespace WStandardLibrary.IO.Settings
{
    public static class SettingsBase
    {
        public static T Load<T>(string fileName)
        {
            return XmlSerializationHelper.DeserializeFromXml<T>(File.ReadAllBytes(fileName));
        }

        public static void Save<T>(string fileName, T value)
        {
            File.WriteAllBytes(fileName, XmlSerializationHelper.SerializeToXML(value));
        }
    }
}
