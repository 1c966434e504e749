/*
 * Describes one cable as an XML-serializable record holding the application and cable ports for
 * each side, along with its identifier, description and creator. It can mirror itself into the
 * other side's view. It can also build a UdpCommunicator from its local ports and the IP addresses
 * in Settings.
 */
using System;
using System.Net;
using WStandardLibrary.Network.Socket.UDP;
using System.Xml.Serialization;

namespace UDPTunnel.Packets {
    [XmlRoot("Cable")]
    public class CableData {
        [XmlElement]
        public int Identifier { get; set; }
        [XmlElement]
        public string Description { get; set; }
        [XmlElement]
        public ushort LocalApplicationPort { get; set; }
        [XmlElement]
        public ushort LocalCablePort { get; set; }
        [XmlElement]
        public ushort RemoteApplicationPort { get; set; }
        [XmlElement]
        public ushort RemoteCablePort { get; set; }
        [XmlElement]
        public string Creator { get; set; }
        [XmlElement]
        public bool LocalRandomCablePort { get; set; }
        [XmlElement]
        public bool RemoteRandomCablePort { get; set; }

        public CableData() {
        }

        /// <summary>
        /// Negates the identifier and swaps every local field with its remote counterpart. For
        /// example, Identifier 5, LocalApplicationPort 1000 and RemoteApplicationPort 2000 become
        /// -5, 2000 and 1000, and a second call restores the original.
        /// </summary>
        public void ConvertToLocalCableData() {
            this.Identifier *= -1;
            ushort localApplicationPort = this.LocalApplicationPort;
            ushort localCablePort = this.LocalCablePort;
            bool localRandomCablePort = this.LocalRandomCablePort;

            this.LocalApplicationPort = this.RemoteApplicationPort;
            this.LocalCablePort = this.RemoteCablePort;
            this.LocalRandomCablePort = this.RemoteRandomCablePort;

            this.RemoteApplicationPort = localApplicationPort;
            this.RemoteCablePort = localCablePort;
            this.RemoteRandomCablePort = localRandomCablePort;
        }

        public UdpCommunicator ToUDPCommunicator() {
            // Receives on LocalReceiveIPAddress at the cable port, or at port 0 when a random port
            // is set, and sends to LocalSendIPAddress at the application port. IPAddress.Parse
            // throws on a malformed setting.
            UdpCommunicator result = new UdpCommunicator(new IPEndPoint(IPAddress.Parse(Settings.Current.LocalReceiveIPAddress), this.LocalRandomCablePort ? 0 : this.LocalCablePort),  new IPEndPoint(IPAddress.Parse(Settings.Current.LocalSendIPAddress), this.LocalApplicationPort));
            result.SocketException += new EventHandler<SocketExceptionEventArgs>(result_SocketException);
            return result;
        }

        private void result_SocketException(object sender, SocketExceptionEventArgs e) {
            System.Diagnostics.Debug.WriteLine(e.SocketException.ToString());
        }
    }
}
