using System.Windows;

namespace UDPTunnel {
    public partial class App : Application {
    }
}
