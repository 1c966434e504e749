/*
 * Manages the single TCP connection between two tunnel endpoints: it listens through a SocketHost
 * and can connect out through a SocketClient bound to the UI control, and either an accepted or an
 * outgoing connection becomes the tunnel. Once connected, listening stops and the socket is
 * wrapped in a VirtualPacketSocket, whose named packets are passed up through
 * OnNewVirtualPacketArrived, while SendPacketOverTunnel sends named packets the other way. When
 * the connection drops, the host resumes listening on the remembered port, the control is reset,
 * and a fresh client is created for the next attempt. Status text is reported through
 * OnNewConnectionStatus.
 */
using WStandardLibrary.Network.Socket.TCP;
using System.Net.Sockets;
using WStandardControls.Network;
using WStandardLibrary.Network.Socket;
using WStandardLibrary.Extensions;
using System.Linq;

namespace UDPTunnel
{
    public class TunnelEndpoint
    {
        public delegate void OnConnectedDelegate();
        public event OnConnectedDelegate OnConnected;
        public delegate void OnDisconnectedDelegate();
        public event OnDisconnectedDelegate OnDisconnected;
        public delegate void OnNewConnectionStatusDelegate(string statusMessage);
        public event OnNewConnectionStatusDelegate OnNewConnectionStatus;
        public delegate void OnNewVirtualPacketArrivedDelegate(string identifier, byte[] data);
        public event OnNewVirtualPacketArrivedDelegate OnNewVirtualPacketArrived;

        public SocketHost host;
        /// <summary>
        /// Port given to Listen, reused to resume listening after a disconnect.
        /// </summary>
        ushort hostPort;
        VirtualPacketSocket socketToRemoteTunnel;

        public ushort HostPort
        {
            get { return hostPort; }
            private set { hostPort = value; }
        }

        public VirtualPacketSocket SocketToRemoteTunnel 
        {
            get { return socketToRemoteTunnel; }
            private set { socketToRemoteTunnel = value; }
        }

        ConnectToRemoteEndpointContol connectToRemoteEndpointControl;

        public ConnectToRemoteEndpointContol ConnectToRemoteEndpointControl {
            get { return connectToRemoteEndpointControl; }
            private set { connectToRemoteEndpointControl = value; }
        }

        public TunnelEndpoint(ConnectToRemoteEndpointContol connectToRemoteEndpointControl)
        {
            SocketToRemoteTunnel = null;
            ConnectToRemoteEndpointControl = connectToRemoteEndpointControl;

            initializeNewSocketClient();

            // The control ends up bound to this client, the last one assigned to BoundSocketClient
            // in the constructor.
            var client = new SocketClient();
            connectToRemoteEndpointControl.BoundSocketClient = client;
            client.ConnectionAttemptResult += client_ConnectionAttemptResult;
            client.Disconnected += client_Disconnected;

            host = new SocketHost(IPTypes.IPv4v6);
            host.BindingAttemptResult += host_BindingAttemptResult;
            host.NewClientConnected += host_NewClientConnected;
        }

        void host_NewClientConnected(object sender, NewClientConnectedEventArgs e)
        {
            e.NewClient.Disconnected += client_Disconnected;
            // The disconnect button disposes this accepted client; the handler is unhooked once
            // the client disconnects, so a later click does not reach a stale client.
            ConnectToRemoteEndpointContol.OnDisconnectButtonClickedDelegate disposeClient = () => e.NewClient.Dispose();
            ConnectToRemoteEndpointControl.OnDisconnectButtonClicked += disposeClient;
            e.NewClient.Disconnected += (s, args) => ConnectToRemoteEndpointControl.OnDisconnectButtonClicked -= disposeClient;
            handleNewConnection(e.NewClient);
        }

        void host_BindingAttemptResult(object sender, SocketBindingAttemptResultEventArgs e)
        {
            // Only failed bindings are reported.
            if (e.Result == BindingAttemptResultTypes.Failed && OnNewConnectionStatus != null)
                OnNewConnectionStatus("Binding failed: " + e.Message);
        }

        void client_Disconnected(object sender, DisconnectedEventArgs e)
        {
            if (OnNewConnectionStatus != null) OnNewConnectionStatus(e.Message + " Ready.");
            // Listening resumes on the port last passed to Listen, and a new client replaces the
            // disconnected one for the next outgoing attempt.
            host.Listen(HostPort);
            // The connection state is changed through the control's dispatcher at Render priority.
            ConnectToRemoteEndpointControl.DoInvoked(() => ConnectToRemoteEndpointControl.ConnectionState = ConnectionState.NotConnected, System.Windows.Threading.DispatcherPriority.Render, true);
            initializeNewSocketClient();
            if (OnDisconnected != null) OnDisconnected();
        }

        void client_ConnectionAttemptResult(object sender, ConnectionAttemptResultEventArgs e)
        {
            if (e.ConnectionAttemptResult == ConnectionAttemptResultTypes.Succes)
            {
                // The sender is the client that connected, and it is used directly as the tunnel
                // socket.
                handleNewConnection((SocketClient)sender);
            }
            else
            {
                if (OnNewConnectionStatus != null) OnNewConnectionStatus("Could not connect. " + e.Message + " Ready.");
            }
        }

        /// <summary>
        /// Each new client gets both handlers, so its success or loss follows the same paths as the
        /// first one.
        /// </summary>
        private void initializeNewSocketClient()
        {
            var newSocketClient = new SocketClient();
            ConnectToRemoteEndpointControl.BoundSocketClient = newSocketClient;
            newSocketClient.ConnectionAttemptResult += client_ConnectionAttemptResult;
            newSocketClient.Disconnected += client_Disconnected;
        }

        public void Listen(ushort port)
        {
            // The status is reported before binding; a binding failure arrives separately through
            // host_BindingAttemptResult.
            if(OnNewConnectionStatus != null) OnNewConnectionStatus("Bound to port " + port + ".");
            host.Listen(port);
            HostPort = port;
        }

        private void handleNewConnection(SocketBase socket)
        {
            // Listening stops so that no second peer is accepted while this tunnel is up.
            host.StopListening();
            ConnectToRemoteEndpointControl.DoInvoked(() => ConnectToRemoteEndpointControl.ConnectionState = ConnectionState.Connected, System.Windows.Threading.DispatcherPriority.Render, true);
            if (OnNewConnectionStatus != null) OnNewConnectionStatus("Connected to " + socket.RemoteIPEndpoint.ToString() + ".");
            // Wrapping the raw socket lets each packet carry a string identifier next to its
            // bytes.
            SocketToRemoteTunnel = new VirtualPacketSocket(socket);
            SocketToRemoteTunnel.VirtualPacketReceived += socketToRemoteTunnel_VirtualPacketReceived;
            SocketToRemoteTunnel.BeginReceiving();
            if (OnConnected != null) OnConnected();
        }

        void socketToRemoteTunnel_VirtualPacketReceived(object sender, VirtualPacketReceivedEventArgs e)
        {
            if (OnNewVirtualPacketArrived != null) OnNewVirtualPacketArrived(e.Identifier, e.ReceivedData.ToArray());
        }

        public void SendPacketOverTunnel(string identifier, byte[] data)
        {
            // Packets are dropped while the tunnel socket is not connected.
            if (socketToRemoteTunnel.IsConnected)
                socketToRemoteTunnel.Send(data, identifier);
        }
    }
}
