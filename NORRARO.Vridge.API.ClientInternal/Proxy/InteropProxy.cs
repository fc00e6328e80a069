/*
 * Wraps request/reply exchanges with a local interop service over a ClientProxyBasePB connection
 * and turns each operation into one typed call. Every method builds an InteropRequest or a subtype
 * and passes it through a private Send overload to SendMessage. The timeout is 200 unless a longer
 * one is given for slow operations. The InteropReply is then reduced to a code, list, status or
 * bool. The constructor turns AutoRestartOnTimeout on.
 */
using System;
using System.Collections.Generic;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Requests;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses;
using NORRARO.Vridge.API.Client.Proxy;
using NORRARO.Shared.Config;

namespace NORRARO.Vridge.API.ClientInternal.Proxy
{
    public class InteropProxy : ClientProxyBasePB
    {
        public InteropProxy() : base($"tcp://localhost:{Endpoints.APICyvovexVridgeInterop}")
        {
            AutoRestartOnTimeout = true;
        }

        public InteropRepCode CheckStatus()
        {
            // Only a TimeoutException becomes Failure; other exceptions from Send reach the
            // caller. IsOnline depends on this mapping.
            try
            {
                return Send(new InteropRequest(InteropReqCode.CheckStatus)).Code;
            }
            catch (TimeoutException)
            {
                return InteropRepCode.Failure;
            }
        }

        public void TestDesktopToEnet(string ip)
        {
            Send(InteropRequest.CreateTestDesktopToEnetRequest(ip));
        }

        public List<PhoneDefinition> GetConnectableDevices()
        {
            var req = new ConnectionScanReq();
            var rep = Send(req);
            // Returns null when the reply is not a ConnectionScanRep, for example a plain Failure
            // reply.
            return (rep as ConnectionScanRep)?.Phones;
        }

        public StartStatus StartLegacyGame(string path)
        {
            // A reply of any other type makes the cast null, and ?? then yields UndefinedError
            // instead of throwing.
            return ((Send(new LegacyGameStartReq(path), 2000) as LegacyGameStartRep)?.Status)
                   ?? StartStatus.UndefinedError;
        }


        public bool SetMoonlight(bool isActive)
        {
            // Returns true only for Ok. Unlike CheckStatus, no timeout is caught here.
            return Send(new InteropRequest(InteropReqCode.SetMoonlight, isActive), 1500).Code == InteropRepCode.Ok;
        }

        public bool StartSteamvr()
        {
            return Send(new InteropRequest(InteropReqCode.StartSteamvr), 5000).Code == InteropRepCode.Ok;
        }

        public bool StartGamewarp()
        {
            return Send(new InteropRequest(InteropReqCode.StartGamewarp), 5000).Code == InteropRepCode.Ok;
        }

        public bool StopStreaming()
        {
            return Send(new InteropRequest(InteropReqCode.StopStreaming)).Code == InteropRepCode.Ok;
        }

        /// <summary>
        /// Each read sends a fresh CheckStatus request, so every access costs a round trip.
        /// </summary>
        public bool IsOnline => CheckStatus() != InteropRepCode.Failure;

        private InteropReply Send(InteropRequest req)
        {
            // 200 is the timeout used by every call that passes none.
            return base.SendMessage<InteropReply>(req, 200);
        }

        private InteropReply Send(InteropRequest req, int timeout)
        {
            return base.SendMessage<InteropReply>(req, timeout);
        }
    }
}
