/*
 * Holds the older message layouts. The v1_2 JSON control messages name the endpoint by an address
 * string instead of a port. The v1 and v2 controller, head-tracking and haptic structs are laid
 * out for marshalling, sequential with 4-byte packing, so field order, types and array sizes fix
 * their bytes. The v2 controller request embeds the v1 ControllerState, so both versions produce
 * the same bytes.
 */
using System.Runtime.InteropServices;
using NORRARO.Vridge.API.Client.Messages.OpenVR;

namespace NORRARO.VridgeAPI.Client.PreviousVersions.Messages.Control.Requests.v1_2
{
    public class RequestEndpoint
    {
        /// <summary>The control endpoint reads every version's request code from here (1: endpoint request).</summary>
        public int Code { get; set; }
        public string RequestedEndpointName { get; set; }
        public int ProtocolVersion { get; set; }
    }
}

namespace NORRARO.VridgeAPI.Client.PreviousVersions.Messages.Control.Responses.v1_2
{
    public class EndpointCreated
    {
        public int Code { get; set; }
        public string EndpointAddress { get; set; }
        public int TimeoutSec { get; set; }
    }
}

namespace NORRARO.VridgeAPI.Client.PreviousVersions.Messages.v1.Controller.Requests
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ControllerState
    {
        public int ControllerId;
        public int Status;
        /// <summary>
        /// ByValArray marshals exactly 16 floats; an array of another length makes Marshal throw
        /// ArgumentException.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public float[] OrientationMatrix;
        public VRControllerState_t ButtonState;
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ControllerRequest
    {
        public int Version;
        /// <summary>
        /// Pack 4 puts three padding bytes after this byte, so ControllerState starts at offset 8.
        /// </summary>
        public byte TaskType;
        public ControllerState ControllerState;
    }
}

namespace NORRARO.VridgeAPI.Client.PreviousVersions.Messages.v1.Controller.Responses
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ControllerStateResponse
    {
        public int Version;
        public byte ReplyCode;
    }
}

namespace NORRARO.VridgeAPI.Client.PreviousVersions.Messages.v2.Controller.Requests
{
    /// <summary>v2 clients send the v1 layout.</summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ControllerRequest
    {
        public int Version;
        public byte TaskType;
        /// <summary>
        /// Same fields and types as v1's ControllerRequest, so the layout is byte for byte the
        /// same.
        /// </summary>
        public v1.Controller.Requests.ControllerState ControllerState;
    }
}

namespace NORRARO.VridgeAPI.Client.PreviousVersions.Messages.v2.Controller.Responses
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct ControllerStateResponse
    {
        public int Version;
        public byte ReplyCode;
    }
}

namespace NORRARO.VridgeAPI.Client.PreviousVersions.Messages.v2.HeadTracking.Requests
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct HeadTrackingRequest
    {
        public int Version;
        public byte TaskType;
        /// <summary>
        /// Offsets with Pack 4: Version 0, TaskType 4, three padding bytes, DataLength 8, Data 12
        /// to 75, 76 bytes in all.
        /// </summary>
        public int DataLength;
        /// <summary>
        /// Data always marshals as 64 bytes, whatever the array holds, and needs an array of
        /// exactly that length.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 64)] public byte[] Data;
    }
}

namespace NORRARO.VridgeAPI.Client.PreviousVersions.Messages.v2.HeadTracking.Responses
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct HeadTrackingResponse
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
        /// Offsets with Pack 4: ReplyCode 0, three padding bytes, Version 4, Data 8 to 71,
        /// DataLength 72, 76 bytes in all.
        /// </summary>
        public byte ReplyCode;
        public int Version;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public float[] Data;
        public int DataLength;
    }
}

namespace NORRARO.VridgeAPI.Client.PreviousVersions.Messages.v2.Broadcast
{
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    public struct HapticPulse
    {
        public int ControllerId;
        public uint LengthUs;
        public uint TimestampUs;
    }
}
