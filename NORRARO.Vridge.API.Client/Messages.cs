/*
 * Holds the wire types of the v3 endpoints: protobuf-net contracts that ClientProxyBasePB
 * serializes into one frame per request and parses from each reply. The OpenVR controller state
 * struct is shared with the marshalled older layouts. The ProtoMember numbers, not member order,
 * fix the protobuf format, so renumbering a member breaks exchanges with an existing peer.
 * Head-tracking requests carry raw bytes in Data and replies carry floats. Controller requests
 * nest a VRController with its button state.
 */
using System.Runtime.InteropServices;
using ProtoBuf;
using NORRARO.Vridge.API.Client.Messages.BasicTypes;
using NORRARO.Vridge.API.Client.Messages.OpenVR;

namespace NORRARO.Vridge.API.Client.Messages.OpenVR
{
    /// <summary>OpenVR's VRControllerAxis_t.</summary>
    [ProtoContract, StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct VRControllerAxis_t
    {
        [ProtoMember(1)] public float x;
        [ProtoMember(2)] public float y;
    }

    /// <summary>OpenVR's VRControllerState_t: marshalled in the driver struct and v1, protobuf in v3.</summary>
    [ProtoContract, StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct VRControllerState_t
    {
        /// <summary>
        /// The sequential field order is also the marshalled layout of the v1 ControllerState, so
        /// reordering fields changes those bytes even though protobuf goes by tag.
        /// </summary>
        [ProtoMember(1)] public uint unPacketNum;
        /// <summary>
        /// Bit n stands for OpenVR button id n; ControllerRemote sets bit 33 for the trigger,
        /// giving 1UL &lt;&lt; 33 = 8589934592.
        /// </summary>
        [ProtoMember(2)] public ulong ulButtonPressed;
        [ProtoMember(3)] public ulong ulButtonTouched;
        /// <summary>
        /// ControllerRemote puts the analog x/y in rAxis0 and the trigger value in rAxis1.x,
        /// leaving the other axes at zero.
        /// </summary>
        [ProtoMember(4)] public VRControllerAxis_t rAxis0;
        [ProtoMember(5)] public VRControllerAxis_t rAxis1;
        [ProtoMember(6)] public VRControllerAxis_t rAxis2;
        [ProtoMember(7)] public VRControllerAxis_t rAxis3;
        [ProtoMember(8)] public VRControllerAxis_t rAxis4;
    }
}

namespace NORRARO.Vridge.API.Client.Messages.v3
{
    /// <summary>A position sample; Timestamp in seconds.</summary>
    public struct TimestampedVector3
    {
        public TimestampedVector3(double timestamp, System.Numerics.Vector3 vector)
        {
            Timestamp = timestamp;
            Vector = vector;
        }

        public double Timestamp;
        public System.Numerics.Vector3 Vector;
    }
}

namespace NORRARO.Vridge.API.Client.Messages.v3.Controller
{
    /// <summary>Where a controller's pose is expressed.</summary>
    public enum HeadRelation
    {
        Unrelated = 0,
        LockedInHeadSpace = 1,
        /// <summary>
        /// SticksToHead is an alias of the same value 1, so both names serialize alike and ToString
        /// may print either.
        /// </summary>
        SticksToHead = LockedInHeadSpace,
        RelativeToInFrontOfHead = 2,
        LockedInRoomSpace = 3
    }

    /// <summary>Whether a controller is on; a controller's status field carries it.</summary>
    public enum TrackedDeviceStatus
    {
        Active = 0,
        Deactivated = 1
    }

    /// <summary>Pose quality a sender reports in the status field: DoNotUse reads as Deactivated.</summary>
    public enum TrackedPoseQuality
    {
        /// <summary>
        /// The values match TrackedDeviceStatus, so a status field cast from either enum carries
        /// the same number.
        /// </summary>
        HighQuality = TrackedDeviceStatus.Active,
        DoNotUse = TrackedDeviceStatus.Deactivated
    }

    /// <summary>Degrees of freedom of a controller's pose.</summary>
    public enum DevicePoseType
    {
        ThreeDoF = 0,
        SixDoF = 1
    }

    [ProtoContract]
    public class VRController
    {
        [ProtoMember(1)] public int ControllerId { get; set; }
        [ProtoMember(2)] public int Status { get; set; }
        [ProtoMember(3)] public float[] OrientationMatrix { get; set; }
        /// <summary>
        /// A struct property would return a copy, and assigning to a member of that copy does not
        /// compile, so a field is needed.
        /// </summary>
        [ProtoMember(4)] public VRControllerState_t ButtonState; // a field: callers change its axes in place
        [ProtoMember(5)] public double[] Velocity { get; set; }
        [ProtoMember(6)] public double[] Acceleration { get; set; }
        [ProtoMember(7)] public HandType SuggestedHand { get; set; }
        [ProtoMember(8)] public HeadRelation HeadRelation { get; set; }
        /// <summary>
        /// ControllerRemote fills Orientation as x, y, z, w, Position as x, y, z, and
        /// OrientationMatrix as 16 row-major floats.
        /// </summary>
        [ProtoMember(9)] public float[] Orientation { get; set; }
        [ProtoMember(10)] public float[] Position { get; set; }
        [ProtoMember(11)] public double Timestamp { get; set; }
        [ProtoMember(12)] public string Name { get; set; }
        [ProtoMember(13)] public bool ShouldRemap3To6Dof { get; set; }
        [ProtoMember(14)] public int Role { get; set; }
        [ProtoMember(15)] public double PoseTimeOffset { get; set; }
        [ProtoMember(16)] public int ControllerType { get; set; }
    }
}

namespace NORRARO.Vridge.API.Client.Messages.v3.Controller.Requests
{
    [ProtoContract]
    public class ControllerStateRequest
    {
        [ProtoMember(1)] public int Version { get; set; }
        /// <summary>
        /// Left at 0 on a state update; set to RequestTypes.End (255) when VridgeRemote lets the
        /// endpoint go.
        /// </summary>
        [ProtoMember(2)] public int TaskType { get; set; }
        [ProtoMember(3)] public VRController ControllerState { get; set; }
    }
}

namespace NORRARO.Vridge.API.Client.Messages.v3.Controller.Responses
{
    [ProtoContract]
    public class ControllerStateResponse
    {
        [ProtoMember(1)] public int Version { get; set; }
        [ProtoMember(2)] public int ReplyCode { get; set; }
    }
}

namespace NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Requests
{
    [ProtoContract]
    public class HeadTrackingRequest
    {
        /// <summary>Task codes as the head-tracking endpoints switch on them. Data formats stay below 20.</summary>
        public enum Task
        {
            RotationalLaserMatrix = 0,
            RotationalSteamLaserMatrix = 1,
            Positional7DoFEuler = 3,
            Positional7DoFQuaternion = 4,
            /// <summary>
            /// HeadRemote.SetPosition sends this task with 12 bytes holding three floats.
            /// </summary>
            PositionalPose16 = 5,
            Full12DofMultipleMatrices = 6,
            Recenter = 50,
            RequestSync = 100,
            /// <summary>
            /// HeadRemote.GetCurrentPose sends this task and takes Data only when the reply is
            /// SendingData.
            /// </summary>
            RequestLatestPose = 200,
            ApplyAsyncOffset = 201,
            ResetAsyncOffset = 210,
            ChangeState = 254,
            Disconnect = 255
        }

        [ProtoMember(1)] public int Version { get; set; }
        [ProtoMember(2)] public int TaskType { get; set; }
        /// <summary>
        /// The bytes are handed over as they are; for SetPosition, x, y and z are copied in the
        /// machine's byte order.
        /// </summary>
        [ProtoMember(3)] public byte[] Data { get; set; }
    }
}

namespace NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Responses
{
    [ProtoContract]
    public class HeadTrackingResponse
    {
        public enum Response : byte
        {
            OK = 0,
            SendingData = 1,
            HeadTrackingDataRequestedButNotYetAvailable = 2,
            RequestedKillService = 3,
            InvalidRequestCode = 4
        }

        /// <summary>
        /// A byte, so callers cast Response values to byte before comparing them.
        /// </summary>
        [ProtoMember(1)] public byte ReplyCode { get; set; }
        [ProtoMember(2)] public int Version { get; set; }
        /// <summary>
        /// GetCurrentPose returns these 16 floats as a row-major 4x4 matrix.
        /// </summary>
        [ProtoMember(3)] public float[] Data { get; set; }
    }
}

namespace NORRARO.Vridge.API.Client.Messages.v3.Broadcast
{
    [ProtoContract]
    public class HapticPulse
    {
        [ProtoMember(1)] public int ControllerId { get; set; }
        [ProtoMember(2)] public uint LengthUs { get; set; }
        [ProtoMember(3)] public uint TimestampUs { get; set; }
    }
}
