/*
 * Defines an interop request with no fields of its own, whose only content is the ConnectionScan
 * code.
 */
using ProtoBuf;

namespace NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Requests
{
    public class ConnectionScanReq : InteropRequest
    {
        public ConnectionScanReq() : base(InteropReqCode.ConnectionScan)
        {
        }
    }
}
