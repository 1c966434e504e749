/*
 * Checks cables in three ways: a cable description's XML round trip and its conversion to the
 * peer's view, real loopback datagrams passing both ways through a UdpCommunicator built from a
 * cable, and a cable whose port is already held failing to initialize.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using UDPTunnel.Packets;
using WStandardLibrary.Data.Serialization;
using Xunit;

namespace UDPTunnel.Tests
{
    public class CableTests
    {
        [Fact]
        public void AddCableRequestReachesThePeerAsItsOwnView()
        {
            var sent = new CableData { Identifier = 5, LocalApplicationPort = 1000, RemoteApplicationPort = 2000, LocalCablePort = 3000, RemoteCablePort = 4000, LocalRandomCablePort = true };

            var received = XmlSerializationHelper.DeserializeFromXml<CableData>(XmlSerializationHelper.SerializeToXML(sent));
            received.ConvertToLocalCableData();

            // Traced: 5 becomes -5, the ports 1000/2000 and 3000/4000 trade places, and the random
            // flags go from local true, remote false (its default) to local false, remote true.
            Assert.Equal(-5, received.Identifier);
            Assert.Equal(2000, received.LocalApplicationPort);
            Assert.Equal(1000, received.RemoteApplicationPort);
            Assert.Equal(4000, received.LocalCablePort);
            Assert.Equal(3000, received.RemoteCablePort);
            Assert.False(received.LocalRandomCablePort);
            Assert.True(received.RemoteRandomCablePort);
        }

        [Fact]
        public void CableForwardsDatagramsBothWays()
        {
            using (var application = new UdpClient(new IPEndPoint(IPAddress.Parse(Settings.Current.LocalSendIPAddress), 0)))
            {
                var cable = new CableData { Identifier = 7, LocalRandomCablePort = true, LocalApplicationPort = (ushort)((IPEndPoint)application.Client.LocalEndPoint).Port };
                var communicator = cable.ToUDPCommunicator();
                var packets = new BlockingCollection<PacketData>();
                // Raised on the communicator's receive thread; each datagram is wrapped with the
                // cable identifier, put through PacketData's serialization, and handed to the test
                // thread.
                communicator.DatagramReceived += (sender, e) => packets.Add(PacketData.Deserialize(new PacketData { CableIdentifier = cable.Identifier, Data = e.ReceivedData }.Serialize()));
                Assert.True(communicator.Initialize());
                // LocalIPEndpoint is read from the bound socket, so this is the port the
                // application must send to.
                Assert.NotEqual(0, communicator.LocalIPEndpoint.Port);

                var cablePort = new IPEndPoint(IPAddress.Loopback, communicator.LocalIPEndpoint.Port);
                application.Send(new byte[] { 1, 2 }, 2, cablePort);
                application.Send(new byte[] { 3 }, 1, cablePort);
                foreach (var expected in new[] { new byte[] { 1, 2 }, new byte[] { 3 } })
                {
                    PacketData packet;
                    Assert.True(packets.TryTake(out packet, 5000));
                    Assert.Equal(7, packet.CableIdentifier);
                    Assert.Equal(expected, packet.Data);
                }

                communicator.Send(new byte[] { 9, 8 });
                // Without this timeout a lost reply would block Receive forever; with it Receive
                // throws and the test fails.
                application.Client.ReceiveTimeout = 5000;
                var from = new IPEndPoint(IPAddress.Any, 0);
                Assert.Equal(new byte[] { 9, 8 }, application.Receive(ref from));
                // The reply must come from the cable's own port.
                Assert.Equal(communicator.LocalIPEndpoint.Port, from.Port);
                communicator.Dispose();
            }
        }

        [Fact]
        public void CablePortInUseCannotBeInitialized()
        {
            using (var holder = new UdpClient(new IPEndPoint(IPAddress.Parse(Settings.Current.LocalReceiveIPAddress), 0)))
            {
                var cable = new CableData { LocalCablePort = (ushort)((IPEndPoint)holder.Client.LocalEndPoint).Port, LocalApplicationPort = 1 };

                // Initialize returns false when Bind fails, here because the holder still owns the
                // port.
                Assert.False(cable.ToUDPCommunicator().Initialize());
            }
        }
    }
}
