/*
 * Defines a callback that receives a Packet, plus packet option flags that each own one bit so
 * they combine.
 */
using System;

namespace NORRARO.Vridge.Transmission.Communication
{
    public delegate void PacketFreeCallback(Packet packet);

    [Flags]
    public enum PacketFlags
    {
        None = 0,
        Reliable = (1 << 0),
        Unsequenced = (1 << 1),
        NoAllocate = (1 << 2),
        UnreliableFragmented = (1 << 3),
        Instant = (1 << 4)
    }
}
