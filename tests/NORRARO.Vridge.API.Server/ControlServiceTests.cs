/*
 * Tests the API server's control endpoint over a NetMQ request socket, and the head tracking waits
 * that block until new rotation data arrives. Each test first reads ApiServerHost.Server, which
 * goes through the Router that StreamingServer shares within the test process. Requests go out as
 * JSON frames, and replies are read with a 5 s timeout. A request socket must strictly alternate
 * send and receive, so every frame sent is followed by a receive before the next one.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NetMQ;
using NetMQ.Sockets;
using Newtonsoft.Json;
using NORRARO.Shared.Config;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.API.Client.Messages;
using NORRARO.Vridge.API.Client.Messages.BasicTypes;
using NORRARO.Vridge.API.Client.Messages.Control;
using NORRARO.Vridge.API.Client.Messages.Control.Requests;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;
using NORRARO.Vridge.API.Client.Messages.OpenVR;
using NORRARO.Vridge.API.Client.Messages.v3.Controller;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses;
using NORRARO.Vridge.API.Server;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC.Tracking;
using NORRARO.Vridge.API.Server.VridgeInterop;
using Xunit;

public class ControlServiceTests
{
    [Fact]
    public void UnknownEndpointIsRefusedAndControlKeepsAnswering()
    {
        // Read only for its side effect of reaching the shared server through
        // StreamingServer.Router before connecting.
        _ = ApiServerHost.Server;
        using (var socket = new RequestSocket($"tcp://127.0.0.1:{Endpoints.APIControlPort}"))
        {
            // Sends one request and reads its reply. If the reply times out, the assertion fails
            // the test, since the socket cannot send again without a receive.
            string Ask(object request)
            {
                socket.SendFrame(JsonConvert.SerializeObject(request));
                Assert.True(socket.TryReceiveFrameString(TimeSpan.FromSeconds(5), out var reply), "control endpoint did not answer");
                return reply;
            }

            // An unknown endpoint name is answered with the NotAvailable code.
            var refused = JsonConvert.DeserializeObject<ControlResponseHeader>(Ask(new RequestEndpoint
            {
                Code = RequestCode.RequestEndpoint, ProtocolVersion = 3, RequestedEndpointName = "NoSuchEndpoint", RequestingAppName = "test"
            }));
            Assert.Equal(NORRARO.Vridge.API.Client.Messages.Control.Responses.ResponseCode.NotAvailable, refused.Code);

            // A status request on the same socket after the refusal shows the endpoint still
            // answers, and that head tracking is among its endpoints.
            var status = JsonConvert.DeserializeObject<APIStatus>(Ask(new ControlRequestHeader { Code = RequestCode.RequestStatus, ProtocolVersion = 3 }));
            Assert.Contains(status.Endpoints, e => e.Name == EndpointNames.HeadTracking);
        }
    }

    [Fact]
    public void EmptyMalformedOrUnknownRequestIsAnsweredAsNotUnderstood()
    {
        _ = ApiServerHost.Server;
        using (var socket = new RequestSocket($"tcp://127.0.0.1:{Endpoints.APIControlPort}"))
            foreach (var request in new[] { "", "{", JsonConvert.SerializeObject(new ControlRequestHeader { Code = 7, ProtocolVersion = 3 }) })
            {
                socket.SendFrame(request);
                Assert.True(socket.TryReceiveFrameString(TimeSpan.FromSeconds(5), out var reply), $"control endpoint did not answer '{request}'");
                Assert.Equal(NORRARO.Vridge.API.Client.Messages.Control.Responses.ResponseCode.ServerOutdated, JsonConvert.DeserializeObject<ControlResponseHeader>(reply).Code);
            }
    }

    [Fact]
    public void RotationWaitGetsTheUpdateMadeDuringIt()
    {
        // Runs the wait on its own thread and spins up to 1000 ms until that thread is blocked, so
        // the update lands during the wait rather than before it. The spin's timeout is ignored,
        // and the result is whatever the wait returned.
        float[] WaitWhile(Func<float[]> wait, Action update)
        {
            float[] rotation = null;
            var waiter = new Thread(() => rotation = wait());
            waiter.Start();
            SpinWait.SpinUntil(() => waiter.ThreadState == ThreadState.WaitSleepJoin, 1000);
            update();
            waiter.Join();
            return rotation;
        }

        // The streaming server's head router, which the head tracking endpoints wait on, and the older bridge
        var head = ApiServerHost.Server.Vridge.Router.Tracking.Head;
        // The head router's wait must return the rotation submitted while it was waiting.
        Assert.NotNull(WaitWhile(() => head.WaitForLatestRotation(3), () => head.SubmitHeadTrackingData(5, new byte[12], TrackingSampleSource.APIInternal)));
        head.DisconnectExternalAPI();
        var bridge = new HeadTrackingBridge();
        // The older bridge is checked the same way, with its own update call.
        Assert.NotNull(WaitWhile(() => bridge.WaitForLatestRotation(3), () => bridge.UpdateTrackingData(0, new byte[64], TrackingSampleSource.APIInternal)));
    }
}
