/*
 * Defines the base protobuf reply for interop calls, which holds an InteropRepCode, plus a
 * LegacyGameStartRep subtype that adds a StartStatus. The ProtoInclude tags let a reply read as
 * InteropReply come back as its concrete subtype, which InteropProxy depends on for its as casts.
 */
using ProtoBuf;

namespace NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses
{
    [ProtoContract]
    [ProtoInclude(500, typeof(ConnectionScanRep))]
    [ProtoInclude(501, typeof(LegacyGameStartRep))]
    public class InteropReply
    {
        [ProtoMember(1)] public InteropRepCode Code;

        public InteropReply(bool isOk)
        {
            // true maps to Ok (0) and false to Failure (-1).
            Code = isOk ? InteropRepCode.Ok : InteropRepCode.Failure;
        }

        public InteropReply(InteropRepCode code)
        {
            Code = code;
        }

        public InteropReply() {} // Serialization
    }

    [ProtoContract]
    public class LegacyGameStartRep : InteropReply
    {
        [ProtoMember(1)]
        public StartStatus Status;

        /// <summary>
        /// The implicit parameterless base constructor runs here, so Code keeps its default, Ok
        /// (0).
        /// </summary>
        public LegacyGameStartRep(StartStatus status)
        {
            Status = status;
        }

        public LegacyGameStartRep() { } // Serialization only
    }
}
