/*
 * protobuf-net reading and writing of packets, from byte arrays (UDP discovery) or from received
 * ENet packets.
 */
using System.IO;
using System.Runtime.InteropServices;
using NORRARO.Vridge.Transmission.Communication;
using ProtoBuf;

namespace NORRARO.Vridge.Transmission.Packets
{
    public static class Serialization
    {
        public static byte[] ProtoSerialize<T>(T packet)
        {
            using (var memory = new MemoryStream())
            {
                Serializer.Serialize(memory, packet);
                return memory.ToArray();
            }
        }

        public static T ProtoDeserialize<T>(byte[] data)
        {
            using (var memory = new MemoryStream(data))
            {
                return Serializer.Deserialize<T>(memory);
            }
        }

        /// <summary>
        /// Copies the bytes out first, so the packet may be disposed afterwards.
        /// </summary>
        public static T ProtoDeserialize<T>(Packet packet)
        {
            var data = new byte[packet.Length];
            Marshal.Copy(packet.Data, data, 0, data.Length);
            return ProtoDeserialize<T>(data);
        }
    }
}
