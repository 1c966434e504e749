/*
 * Holds the app's ports and IP addresses as one shared instance. It is loaded from settings.xml
 * when the type is first used, or built from the field defaults, and Save writes it back to the
 * same file.
 */
using System.IO;
using System.Xml.Serialization;
using WStandardLibrary.IO.Settings;

namespace UDPTunnel {
    public class Settings {
        public static Settings Current { get; private set; }
        /// <summary>
        /// A relative name, so the file is read and written in the process's current working
        /// directory.
        /// </summary>
        private static string FILENAME = "settings.xml";

        static Settings() {
            if (System.IO.File.Exists(FILENAME)) {
                Current = SettingsBase.Load<Settings>(FILENAME);
            }
            else {
                Current = new Settings();
            }
        }
        [XmlElement]
        public ushort HostPort = 38965;
        [XmlElement]
        public string RemoteHostAddress = "";
        [XmlElement]
        public ushort RemoteHostPort = 38965;
        [XmlElement]
        public string LocalSendIPAddress = "127.0.0.1";
        [XmlElement]
        public string LocalReceiveIPAddress = "0.0.0.0";

        public Settings() {
        }

        public void Save() {
            SettingsBase.Save<Settings>(FILENAME, this);
        }
    }
}
