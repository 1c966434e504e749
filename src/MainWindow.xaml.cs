/*
 * Connects a TunnelEndpoint, which listens on the configured host port, to a CableManager and
 * shows both in the window. Packets arriving over the tunnel go to the manager, and packets the
 * manager has ready are sent back over the tunnel. Form input becomes CableData handed to the
 * manager. Confirmed and removed cables update the Cables resource collection, and connect or
 * disconnect events enable or disable the cable tabs. Remote host fields are filled from Settings
 * on load and saved on close.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using UDPTunnel.Packets;
using System.Net.Sockets;
using System.Windows.Threading;
using WStandardLibrary.Extensions;
using System.Security.Principal;

namespace UDPTunnel {
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window {
        private TunnelEndpoint tunnelEndpoint;
        private CableManager cableManager;
        private CableCollection cableCollection;

        public MainWindow() {
            InitializeComponent();



            // Takes the instance declared as the Cables resource, so adds and removals here reach
            // whatever binds to it. The as cast yields null if that resource is another type.
            cableCollection = this.FindResource("Cables") as CableCollection;

            tunnelEndpoint = new TunnelEndpoint(controlConnectToRemoteEndpoint);
            tunnelEndpoint.OnNewConnectionStatus += new TunnelEndpoint.OnNewConnectionStatusDelegate(tunnelEndpoint_OnNewConnectionStatus);
            tunnelEndpoint.Listen(Settings.Current.HostPort);

            cableManager = new CableManager();
            this.tunnelEndpoint.OnNewVirtualPacketArrived += new TunnelEndpoint.OnNewVirtualPacketArrivedDelegate(cableManager.OnPacketReceivedFromTunnel);
            this.cableManager.OnLocalPacketReadyToBeSent += new CableManager.OnLocalPacketReadyToBeSentDelegate(tunnelEndpoint.SendPacketOverTunnel);
            this.cableManager.OnCableConfirmed += new CableManager.CableConfirmedDelegate(cableManager_OnCableConfirmed);
            this.cableManager.OnCableRemoved += delegate(CableData cable) {
                this.DoInvoked(delegate() {
                    this.cableCollection.Remove(cable);
                });
            };
            this.tunnelEndpoint.OnDisconnected += new TunnelEndpoint.OnDisconnectedDelegate(tunnelEndpoint_OnDisconnected);
            this.tunnelEndpoint.OnConnected += new TunnelEndpoint.OnConnectedDelegate(tunnelEndpoint_OnConnected);
        }

        void tunnelEndpoint_OnNewConnectionStatus(string statusMessage) {
            this.DoInvoked(delegate() {
                textBoxHostingStatus.Text = statusMessage;
            });
        }
        private void Window_Loaded(object sender, RoutedEventArgs e) {
            controlConnectToRemoteEndpoint.Hostname = Settings.Current.RemoteHostAddress;
            controlConnectToRemoteEndpoint.Port = Settings.Current.RemoteHostPort;
        }

        /// <summary>
        /// A confirmed cable joins the collection and the view tab is shown. The add form is then
        /// emptied by reusing the Clear button handler, which ignores its arguments.
        /// </summary>
        private void cableManager_OnCableConfirmed(CableData data) {
            this.DoInvoked(delegate() {
                cableCollection.Add(data);
                tabViewCables.IsSelected = true;
                buttonClearCableInfo_Click(this, null);
            });
        }

        void tunnelEndpoint_OnConnected() {
            this.DoInvoked(delegate() {
                buttonAddCable.IsEnabled = true;
                tabViewCables.IsEnabled = true;
                tabAddCable.IsEnabled = true;
                tabViewCables.IsSelected = true;
            });
        }

        /// <summary>
        /// On disconnect the manager drops all cables, and the window returns to the tunnel tab
        /// with cable actions disabled, the reverse of tunnelEndpoint_OnConnected.
        /// </summary>
        void tunnelEndpoint_OnDisconnected() {
            this.DoInvoked(delegate() {
                this.cableManager.Clear();
                tabManageTunnel.IsSelected = true;
                buttonAddCable.IsEnabled = false;
                tabViewCables.IsEnabled = false;
                tabAddCable.IsEnabled = false;
            });
        }
        /// <summary>
        /// Only the remote endpoint is copied back before saving. HostPort and the local IP
        /// settings are written as they were loaded.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e) {
            Settings.Current.RemoteHostPort = controlConnectToRemoteEndpoint.Port;
            Settings.Current.RemoteHostAddress = controlConnectToRemoteEndpoint.Hostname;
            Settings.Current.Save();
        }


        private void buttonAddCable_Click(object sender, RoutedEventArgs e) {
            CableData data = new CableData();
            data.Description = textBoxCableDescription.Text;

            // Application ports are checked first. Any parse failure returns without calling the
            // manager, after canParsePortNumber has shown its message.
            if (!canParsePortNumber(textBoxLocalApplicationPort.Text, textBoxRemoteApplicationPort.Text)) return;
            data.LocalApplicationPort = ushort.Parse(textBoxLocalApplicationPort.Text);
            data.RemoteApplicationPort = ushort.Parse(textBoxRemoteApplicationPort.Text);
            data.Creator = WindowsIdentity.GetCurrent().Name;


            data.LocalRandomCablePort = this.checkboxRandomLocalCablePort.IsChecked ?? false;
            data.RemoteRandomCablePort = this.checkboxRandomRemoteCablePort.IsChecked ?? false;

            // The ! is lifted over bool?, so null stays null and ?? false skips this block. The
            // cable port is parsed only for an explicitly unchecked box; otherwise it stays 0.
            if (!this.checkboxRandomLocalCablePort.IsChecked ?? false) {
                if (!canParsePortNumber(textBoxLocalCablePort.Text)) return;
                data.LocalCablePort = ushort.Parse(textBoxLocalCablePort.Text);
            }
            if (!this.checkboxRandomRemoteCablePort.IsChecked ?? false) {
                if (!canParsePortNumber(textBoxRemoteCablePort.Text)) return;
                data.RemoteCablePort = ushort.Parse(textBoxRemoteCablePort.Text);
            }
            cableManager.AddCable(data);
        }

        /// <summary>
        /// Returns true only if every string parses as a ushort (0 to 65535), and shows one message
        /// box at the first failure. For example "80" passes, while "70000", "-1" and "" fail. With
        /// no arguments it returns true.
        /// </summary>
        public bool canParsePortNumber(params string[] portNumberStrings) {
            ushort cablePortBuffer;
            foreach (string portNumber in portNumberStrings) {
                if (!ushort.TryParse(portNumber, out cablePortBuffer)) {
                    MessageBox.Show("Please fill in valid ports.", "Invalid port numbers");
                    return false;
                }
            }
            return true;
        }

        private void buttonDeleteCable_Click(object sender, RoutedEventArgs e) {
            // Each pass removes the first selected item from SelectedItems before asking the
            // manager to drop it, so the selection shrinks and the loop ends.
            while (listViewCables.SelectedItems.Count > 0) {
                CableData data = listViewCables.SelectedItems[0] as CableData;
                listViewCables.SelectedItems.Remove(data);
                cableManager.RemoveCable(data.Identifier);
            }
        }

        private void buttonClearCableInfo_Click(object sender, RoutedEventArgs e) {
            textBoxCableDescription.Text = "";
            textBoxLocalApplicationPort.Text = "";
            textBoxLocalCablePort.Text = "";
            textBoxRemoteApplicationPort.Text = "";
            textBoxRemoteCablePort.Text = "";
        }



        private void PortTextboxChanged(object sender, TextChangedEventArgs e) {
            // TextChanged can fire while InitializeComponent is still building the window, before
            // the other named controls used below are assigned.
            if (!this.IsInitialized) return;
            TextBox textBox = sender as TextBox;
            ushort buffer;
            // Empty counts as valid, so a cleared field is not flagged. Anything that is not a
            // ushort turns the box light red.
            if (ushort.TryParse(textBox.Text, out buffer) || textBox.Text == "") {
                textBox.Background = new SolidColorBrush(Colors.White);
            }
            else {
                textBox.Background = new SolidColorBrush(Color.FromRgb(255, 175, 175));
            }
            if (textBox == this.textBoxLocalApplicationPort) {
                // Copying the local application port into the remote box re-enters this handler
                // for that box, which matches none of the branches below.
                this.textBoxRemoteApplicationPort.Text = this.textBoxLocalApplicationPort.Text;
            }
            if (textBox == this.textBoxLocalCablePort) {
                // Typing a cable port unchecks the matching random box, and emptying the field
                // checks it again.
                this.checkboxRandomLocalCablePort.IsChecked = (this.textBoxLocalCablePort.Text.Length == 0);
            }
            if (textBox == this.textBoxRemoteCablePort) {
                this.checkboxRandomRemoteCablePort.IsChecked = (this.textBoxRemoteCablePort.Text.Length == 0);
            }
        }

        private void listViewCables_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            buttonDeleteCable.IsEnabled = listViewCables.SelectedItems.Count > 0;
        }

        private void checkboxRandomCablePort_Checked(object sender, RoutedEventArgs e) {
            if (!this.IsInitialized) return;
            CheckBox checkBox = sender as CheckBox;
            // Checking a random box empties its port field. That text change re-enters
            // PortTextboxChanged, which sets the same box to checked again, so nothing loops.
            if (checkBox.IsChecked ?? false) {
                if (checkBox == this.checkboxRandomLocalCablePort) {
                    this.textBoxLocalCablePort.Text = "";
                }
                if (checkBox == this.checkboxRandomRemoteCablePort) {
                    this.textBoxRemoteCablePort.Text = "";
                }
            }
        }

    }

}
