/*
 * Observable list of CableData, so bindings see each add and removal.
 */
using UDPTunnel.Packets;
using System.Collections.ObjectModel;

namespace UDPTunnel {
    public class CableCollection : ObservableCollection<CableData> {
    }
}
