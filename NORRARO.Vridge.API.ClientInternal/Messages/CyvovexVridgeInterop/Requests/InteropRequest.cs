/*
 * Serves as the protobuf base message for interop requests. Code selects the operation, BoolParam
 * carries an optional flag and OutputSettings an optional nested payload. The ProtoInclude tags
 * 500 and 501 let these subtypes deserialize back as their own types.
 */
using System;
using ProtoBuf;

namespace NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Requests
{
    [ProtoContract]
    [ProtoInclude(500, typeof(ConnectionScanReq))]
    [ProtoInclude(501, typeof(LegacyGameStartReq))]
    public class InteropRequest
    {
        [ProtoMember(1)] public InteropReqCode Code;
        [ProtoMember(5)] public bool? BoolParam;
        [ProtoMember(10)] public OutputSettings OutputSettings;

        public InteropRequest(InteropReqCode code, bool? boolParam = null)
        {
            Code = code;
            BoolParam = boolParam;
        }

        public static InteropRequest CreateTestDesktopToEnetRequest(string ip)
        {
            // The nested settings are fixed at 1920x1080 and 10 Mbps.
            return new InteropRequest(InteropReqCode.SetOutputSettings)
            {
                Code = InteropReqCode.SetOutputSettings,
                OutputSettings = new OutputSettings(1920, 1080, 10, $"enet://{ip}")
            };
        }

        /// <summary>
        /// With error set to true, calling this from code fails to compile, while reflection-based
        /// serialization can still use it.
        /// </summary>
        [Obsolete("Serialization only", true)] // Serialization only
        public InteropRequest() {}
    }
}
