// Replaces the maker's WStandardControls, which is not available: connects BoundSocketClient to
// the host and port typed in, and asks for a disconnect while connected.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WStandardLibrary.Extensions;
using WStandardLibrary.Network.Socket.TCP;

namespace WStandardControls.Network
{
    public enum ConnectionState
    {
        NotConnected,
        Connected
    }

    public partial class ConnectToRemoteEndpointContol : UserControl
    {
        public delegate void OnDisconnectButtonClickedDelegate();
        public event OnDisconnectButtonClickedDelegate OnDisconnectButtonClicked;

        ConnectionState connectionState;
        SocketClient boundSocketClient;

        public ConnectToRemoteEndpointContol()
        {
            InitializeComponent();
        }

        public string Hostname
        {
            get { return textBoxHostname.Text; }
            set { textBoxHostname.Text = value; }
        }

        /// <summary>
        /// 0 while the port box does not hold a port number.
        /// </summary>
        public ushort Port
        {
            get
            {
                ushort port;
                ushort.TryParse(textBoxPort.Text, out port);
                return port;
            }
            set { textBoxPort.Text = value.ToString(); }
        }

        public ConnectionState ConnectionState
        {
            get { return connectionState; }
            set
            {
                connectionState = value;
                bool connected = value == ConnectionState.Connected;
                buttonConnect.Content = connected ? "Disconnect" : "Connect";
                buttonConnect.IsEnabled = true;
                textBoxHostname.IsReadOnly = connected;
                textBoxPort.IsReadOnly = connected;
            }
        }

        public SocketClient BoundSocketClient
        {
            get { return boundSocketClient; }
            set
            {
                boundSocketClient = value;
                boundSocketClient.ConnectionAttemptResult += boundSocketClient_ConnectionAttemptResult;
            }
        }

        void boundSocketClient_ConnectionAttemptResult(object sender, ConnectionAttemptResultEventArgs e)
        {
            if (e.ConnectionAttemptResult != ConnectionAttemptResultTypes.Succes)
                this.DoInvoked(() => ConnectionState = ConnectionState.NotConnected, DispatcherPriority.Normal, true);
        }

        void buttonConnect_Click(object sender, RoutedEventArgs e)
        {
            if (ConnectionState == ConnectionState.Connected)
            {
                // The bound client first: the fresh one handed in after its disconnect is not disposed.
                BoundSocketClient.Dispose();
                if (OnDisconnectButtonClicked != null) OnDisconnectButtonClicked();
                return;
            }
            ushort port;
            if (!ushort.TryParse(textBoxPort.Text, out port)) return;
            buttonConnect.IsEnabled = false;
            BoundSocketClient.Connect(Hostname, port);
        }
    }
}
