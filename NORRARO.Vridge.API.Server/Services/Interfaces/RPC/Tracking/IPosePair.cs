/*
 * Contract for a pose with optional orientation and position. It can be offset, flattened
 * column-major, or turned into a tracking packet.
 */
using NORRARO.Shared.Config.Vridge.Network;

namespace NORRARO.Vridge.API.Server.Services.Interfaces.RPC.Tracking; 

public interface IPosePair
{
    SharpDX.Quaternion? Orientation { get; set; }

    SharpDX.Vector3? Position { get; set; }

    IPosePair WithOffsets(bool isOrientationInHeadSpace, bool isPositionAlignedToHeadSpace);

    float[] ToColumnMajorFlattenArray();
    Packet ToTrackingPacket();
}
