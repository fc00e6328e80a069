/*
 * Defines an interop request that carries a file path and always uses the LegacyGameStart code.
 * The parameterless constructor leaves Path null. Path's tag 1 lives in the subtype's own nested
 * message, so it does not clash with the base's Code.
 */
using ProtoBuf;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Requests;

namespace NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop
{
    [ProtoContract]
    public class LegacyGameStartReq : InteropRequest
    {
        [ProtoMember(1)] public string Path;

        public LegacyGameStartReq(string path) : base(InteropReqCode.LegacyGameStart)
        {
            Path = path;
        }

        public LegacyGameStartReq() : base(InteropReqCode.LegacyGameStart) { }
    }
}
