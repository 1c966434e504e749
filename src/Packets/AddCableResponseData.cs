/*
 * Carries the outcome for one cable, serialized as a CableConfirmation XML element with the
 * identifier, whether it was confirmed, a message and the bound port. The parameterless
 * constructor lets XmlSerializer create it.
 */
using UDPTunnel.Packets;
using System.Xml.Serialization;

namespace UDPTunnel.Packets {
    [XmlRoot("CableConfirmation")]
    public class AddCableResponseData {
        [XmlElement]
        public int CableIdentifier { get; set; }
        [XmlElement]
        public bool Confirmed { get; set; }
        [XmlElement]
        public string Message { get; set; }
        [XmlElement]
        public ushort PortBoundTo { get; set; }
        public AddCableResponseData() { }
        public AddCableResponseData(int identifier, bool confirmed, string message, ushort portBoundTo) {
            this.CableIdentifier = identifier;
            this.Confirmed = confirmed;
            this.Message = message;
            this.PortBoundTo = portBoundTo;
        }
    }
}
