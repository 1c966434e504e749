/*
 * Four message kinds: cable add request, add response, removal, UDP data.
 */
namespace UDPTunnel {
    public enum PacketType {
        AddCableRequest,
        AddCableResponse,
        RemoveCable,
        UdpPacket
    }
}
