/*
 * Checks that remote host values set on the shared Settings.Current survive Save and a fresh Load
 * of settings.xml.
 */
using System.IO;
using WStandardLibrary.IO.Settings;
using Xunit;

namespace UDPTunnel.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void RemoteHostIsRememberedInSettingsFile()
        {
            Settings.Current.RemoteHostAddress = "peer.example";
            Settings.Current.RemoteHostPort = 40000;
            Settings.Current.Save();

            var loaded = SettingsBase.Load<Settings>("settings.xml");
            // Deleted before the asserts, so a failing assert leaves no file.
            File.Delete("settings.xml");

            Assert.Equal("peer.example", loaded.RemoteHostAddress);
            Assert.Equal(40000, loaded.RemoteHostPort);
        }
    }
}
