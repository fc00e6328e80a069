/*
 * Haptic pulse request from the SteamVR driver: controller id, pulse length and the driver's
 * timestamp, with sequential 4-byte packing (12 bytes).
 */
using System.Runtime.InteropServices;

namespace NORRARO.Vridge.Transmission.Packets.old_Payloads
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct HapticFeedbackPayload
    {
        public int ControllerId;
        public ushort Duration;
        public uint Timestamp;
    }
}
