/*
 * Keeps the set of UDP "cables" that this side of a TCP tunnel shares with the peer, and turns
 * cable setup, removal and UDP traffic into named packets handed out through
 * OnLocalPacketReadyToBeSent. A cable is added in two steps: AddCable binds a local
 * UdpCommunicator and sends an AddCableRequest, the peer binds its own socket and answers with an
 * AddCableResponse, and only then is the cable stored and OnCableConfirmed raised. Packets from
 * the peer enter through OnPacketReceivedFromTunnel, which dispatches on the packet name. Cables
 * and udpSockets use the same identifier keys and are filled and emptied together.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UDPTunnel.Packets;
using WStandardLibrary.Data.Serialization;
using WStandardLibrary.Network.Socket.UDP;
using WStandardLibrary.Network.Socket;
using System.Windows;

namespace UDPTunnel
{
    public class CableManager
    {
        /// <summary>
        /// Open UDP socket for each confirmed cable, keyed like Cables; every add and remove here
        /// is paired with the same change to Cables.
        /// </summary>
        Dictionary<int, UdpCommunicator> udpSockets;
        public delegate void OnLocalPacketReadyToBeSentDelegate(string identifier, byte[] data);
        public event OnLocalPacketReadyToBeSentDelegate OnLocalPacketReadyToBeSent;
        public delegate void CableConfirmedDelegate(CableData data);
        public event CableConfirmedDelegate OnCableConfirmed;
        public delegate void CableRemovedDelegate(CableData data);
        public event CableRemovedDelegate OnCableRemoved;
        /// <summary>
        /// The one cable proposal waiting for an AddCableResponse, with its already bound socket in
        /// proposedUdpCommunicator; both are cleared when a response is handled, so only one
        /// proposal is outstanding at a time.
        /// </summary>
        CableData proposedCable;
        UdpCommunicator proposedUdpCommunicator;
        /// <summary>
        /// Last identifier handed out by AddCable; it is incremented before each request, so the
        /// first cable gets 1 and the number of a rejected proposal is not reused.
        /// </summary>
        int nextIdentifier;

        BasicBinarySerializer Serializer = new BasicBinarySerializer();

        public CableManager()
        {
            Cables = new Dictionary<int, CableData>();
            udpSockets = new Dictionary<int, UdpCommunicator>();
            proposedCable = null;
            nextIdentifier = 0;
        }

        public Dictionary<int, CableData> Cables { get; private set; }

        public void AddCable(CableData data)
        {
            // Port clashes are reported to the user, and nothing is bound or sent.
            if (data.LocalCablePort == data.LocalApplicationPort)
            {
                MessageBox.Show("The Local Tunnel port can not be the same as the Local Application port.");
                return;
            }
            if (data.RemoteCablePort == data.RemoteApplicationPort)
            {
                MessageBox.Show("The Remote Tunnel port can not be the same as the Remote Application port.");
                return;
            }

            // A new proposal replaces any earlier unanswered one, releasing its socket first.
            if (proposedUdpCommunicator != null) proposedUdpCommunicator.Dispose();
            proposedUdpCommunicator = data.ToUDPCommunicator();
            if (proposedUdpCommunicator.Initialize())
            {
                // The cable records the port the communicator reports as bound, so the request
                // sent to the peer carries that port.
                data.LocalCablePort = (ushort)proposedUdpCommunicator.LocalIPEndpoint.Port;
                proposedCable = data;
                data.Identifier = ++nextIdentifier;
                sendPacketThroughTunnel(PacketType.AddCableRequest.ToString(), XmlSerializationHelper.SerializeToXML(data));
            }
            else
            {
                proposedUdpCommunicator = null;
                MessageBox.Show("Local port '" + data.LocalCablePort + "' could not be bound to, please specify another.");
            }
        }

        public void RemoveCable(int identifier)
        {
            // The dictionary indexer throws KeyNotFoundException for an unknown identifier before
            // anything has been changed.
            var cable = Cables[identifier];

            udpSockets[identifier].Dispose();
            udpSockets.Remove(identifier);
            Cables.Remove(identifier);

            // The peer is sent the identifier as this side knows it, as four bytes; its
            // RemoveCable handler negates it before looking it up, so 3 is looked up as -3.
            sendPacketThroughTunnel(PacketType.RemoveCable.ToString(), BitConverter.GetBytes(identifier));
            if (OnCableRemoved != null) OnCableRemoved(cable);
        }

        public void Clear()
        {
            // Each pass removes the first remaining cable, and each removal also sends a
            // RemoveCable packet to the peer.
            while (Cables.Count > 0)
                RemoveCable(Cables.First().Key);
        }

        public void OnPacketReceivedFromTunnel(string identifier, byte[] data)
        {
            PacketType packetType;
            // Names that are not PacketType members are ignored.
            if (!Enum.TryParse(identifier, out packetType)) return;
            
            switch (packetType)
            {
                case PacketType.AddCableRequest:
                    var receivedCable = XmlSerializationHelper.DeserializeFromXml<CableData>(data);
                    // The response starts unconfirmed with port 0 and carries the identifier as
                    // the sender assigned it, read before ConvertToLocalCableData, so the proposer
                    // can match it against its pending cable.
                    var response = new AddCableResponseData(receivedCable.Identifier, false, "", 0);
                    receivedCable.ConvertToLocalCableData();
                    if (Cables.ContainsKey(receivedCable.Identifier))
                    {
                        response.Message = "Cable " + response.CableIdentifier + " already exists";
                        sendPacketThroughTunnel(PacketType.AddCableResponse.ToString(), XmlSerializationHelper.SerializeToXML(response));
                        break;
                    }
                    var newUdpCommunicator = receivedCable.ToUDPCommunicator();
                    newUdpCommunicator.DatagramReceived += OnDatagramReceived;
                    if (newUdpCommunicator.Initialize())
                    {
                        // The bound port goes both into the stored cable and into the response,
                        // where the proposer stores it as its RemoteCablePort.
                        response.Confirmed = true;
                        receivedCable.LocalCablePort = response.PortBoundTo = (ushort)newUdpCommunicator.LocalIPEndpoint.Port;
                        Cables.Add(receivedCable.Identifier, receivedCable);
                        udpSockets.Add(receivedCable.Identifier, newUdpCommunicator);
                        if (OnCableConfirmed != null) OnCableConfirmed(receivedCable);
                    }
                    else
                    {
                        response.Confirmed = false;
                        response.Message = "Cannot bind port " + receivedCable.LocalCablePort;
                    }
                    sendPacketThroughTunnel(PacketType.AddCableResponse.ToString(), XmlSerializationHelper.SerializeToXML(response));

                    break;
                case PacketType.AddCableResponse:
                    // A response that arrives with no pending proposal is ignored.
                    if (proposedCable == null || proposedUdpCommunicator == null) break;
                    var cableResponse = XmlSerializationHelper.DeserializeFromXml<AddCableResponseData>(data);
                    if (cableResponse.Confirmed)
                    {
                        // Only a confirmation for the exact pending identifier stores the cable;
                        // the socket's DatagramReceived is subscribed only here, so datagrams
                        // arriving before confirmation are not forwarded.
                        if(cableResponse.CableIdentifier == proposedCable.Identifier)
                        {
                            proposedCable.RemoteCablePort = cableResponse.PortBoundTo;
                            Cables.Add(proposedCable.Identifier, proposedCable);
                            udpSockets[proposedCable.Identifier] = proposedUdpCommunicator;
                            proposedUdpCommunicator.DatagramReceived += OnDatagramReceived;
                            if (OnCableConfirmed != null) OnCableConfirmed(proposedCable);
                        }
                        else
                        {
                            proposedUdpCommunicator.Dispose();
                            MessageBox.Show("The remote host confirmed a different cable as we proposed. Cables probably out of sync. Please restart the application.");
                        }
                    }
                    else
                    {
                        proposedUdpCommunicator.Dispose();
                        MessageBox.Show("The remote host has a problem with the proposed cable :\n" + cableResponse.Message + "\n\nPlease specify another port.");
                    }
                    // Any handled answer, accepted or not, ends the pending proposal.
                    proposedCable = null;
                    proposedUdpCommunicator = null;
                    break;
                case PacketType.RemoveCable:
                    if (data == null || data.Length < 4) break;
                    // The first four bytes hold the peer's identifier, negated to find the
                    // matching local cable; packets that are too short or name an unknown cable
                    // are dropped.
                    var remoteIdentifier = BitConverter.ToInt32(data, 0) * -1;
                    CableData cableToRemove;
                    UdpCommunicator socketToRemove;
                    if (!Cables.TryGetValue(remoteIdentifier, out cableToRemove) || !udpSockets.TryGetValue(remoteIdentifier, out socketToRemove)) break;
                    socketToRemove.Dispose();
                    udpSockets.Remove(remoteIdentifier);
                    Cables.Remove(remoteIdentifier);
                    if (OnCableRemoved != null) OnCableRemoved(cableToRemove);
                    break;
                case PacketType.UdpPacket:
                    if (data == null || data.Length < 4) break;
                    var packetData = PacketData.Deserialize(data);                    
                    // Same negation as RemoveCable, read from the same four bytes that
                    // PacketData.Deserialize took as CableIdentifier; the payload after them goes
                    // out of the matching cable's socket, or is dropped if none matches.
                    remoteIdentifier = BitConverter.ToInt32(data, 0) * -1;
                    UdpCommunicator targetSocket;
                    if (!udpSockets.TryGetValue(remoteIdentifier, out targetSocket)) break;
                    targetSocket.Send(packetData.Data);
                    break;
            }
        }

        private void OnDatagramReceived(object sender, DataReceivedEventArgs e)
        {
            // The sending socket is mapped back to its cable by local port; datagrams from a
            // socket with no stored cable are dropped.
            var localIdentifier = getIdentifier((UdpCommunicator)sender);
            if (!localIdentifier.HasValue) return;

            var encapsulatedPacket = new PacketData();
            encapsulatedPacket.CableIdentifier = localIdentifier.Value;
            encapsulatedPacket.Data = e.ReceivedData.ToArray();
            sendPacketThroughTunnel(PacketType.UdpPacket.ToString(), encapsulatedPacket.Serialize());
        }

        private void sendPacketThroughTunnel(string identifier, byte[] data)
        {
            // Only raises the event; with no subscriber the packet is silently discarded.
            if (OnLocalPacketReadyToBeSent != null) OnLocalPacketReadyToBeSent(identifier, data);
        }

        /// <summary>
        /// Returns the key of the first cable whose LocalCablePort equals the communicator's bound
        /// port, or null if none does.
        /// </summary>
        private int? getIdentifier(UdpCommunicator communicator)
        {
            foreach (var cable in Cables)
                if (cable.Value.LocalCablePort == communicator.LocalIPEndpoint.Port)
                    return cable.Key;
            return null;
        }
    }
}
