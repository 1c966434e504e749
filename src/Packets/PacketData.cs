/*
 * Defines the wire format for a UDP datagram carried through the tunnel: a 4-byte cable identifier
 * followed by the payload bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Serialization;
using WStandardLibrary.Data.Serialization;

namespace UDPTunnel.Packets
{
    /// <summary>
    /// The XML attributes only shape XmlSerializer output; Serialize and Deserialize use the raw
    /// binary layout.
    /// </summary>
    [XmlRoot("Packet")]
    public class PacketData
    {
        int cableIdentifier;

        byte[] data;

        [XmlElement]
        public int CableIdentifier
        {
            get { return cableIdentifier; }
            set { cableIdentifier = value; }
        }

        [XmlElement]
        public byte[] Data
        {
            get { return data; }
            set { data = value; }
        }

        public byte[] Serialize()
        {
            // Example: identifier 3 with a 5-byte payload gives a 9-byte buffer, with the
            // identifier in bytes 0–3 and the payload in bytes 4–8.
            var buffer = new byte[Data.Length + 4];
            BitConverter.GetBytes(CableIdentifier).CopyTo(buffer, 0);
            Data.CopyTo(buffer, 4);
            return buffer;
        }

        public static PacketData Deserialize(byte[] binary)
        {
            var packetData = new PacketData();

            using (var binaryReader = new BinaryReader(new MemoryStream(binary)))
            {
                // BinaryReader reads the integer in little-endian order, which matches
                // BitConverter output on little-endian machines; input shorter than four bytes
                // makes ReadInt32 throw.
                packetData.CableIdentifier = binaryReader.ReadInt32();
                // Everything after the identifier becomes Data, which may be empty.
                packetData.Data = binaryReader.ReadBytes(binary.Length - 4);
            }

            return packetData;
        }
    }
}
