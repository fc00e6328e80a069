using System;
using System.Linq;
using System.Threading;
using NetMQ;
using NetMQ.Sockets;
using Newtonsoft.Json;
using NORRARO.Shared.Config;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Tests._013;
using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.API.Client.Messages;
using NORRARO.Vridge.API.Client.Messages.BasicTypes;
using NORRARO.Vridge.API.Client.Messages.Control;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;
using NORRARO.Vridge.API.Client.Messages.v3.Broadcast;
using NORRARO.Vridge.API.Client.Messages.v3.Controller;
using NORRARO.Vridge.API.Client.Messages.v3.Controller.Requests;
using NORRARO.Vridge.API.Client.Messages.v3.Controller.Responses;
using NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Requests;
using NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Responses;
using NORRARO.Vridge.API.Client.Proxy;
using NORRARO.Vridge.API.Client.Remotes;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC.Tracking;
using NORRARO.Vridge.Transmission.IO.Processing.Tracking;
using SharpDX;
using Stubs.Driver;
using Xunit;
using Old = NORRARO.VridgeAPI.Client.PreviousVersions.Messages;
using ApiHelpers = NORRARO.Vridge.API.Server.Helpers;
using DriverController = NORRARO.Vridge.API.Server.VridgeInterop.OpenVR.VRController;
using ResponseCode = NORRARO.Vridge.API.Client.Messages.Control.Responses.ResponseCode;
using Task = NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Requests.HeadTrackingRequest.Task;

namespace NORRARO.Tests._014
{
    /// <summary>
    /// Third-party tracking apps on the streaming server's local API (006 inside 013's Router), through the
    /// client library (014) and the old v1/v2 structs, with the driver stand-in on the server's pipes.
    /// </summary>
    [Collection("VridgeSettings")]
    public class TrackingApiTests : IDisposable
    {
        private const string Host = "127.0.0.1";
        private readonly string oldDirectory = Environment.CurrentDirectory;
        /// <summary>
        /// Requests from this client carry the app name "tests". A client with another app name is
        /// refused an endpoint this one holds.
        /// </summary>
        private readonly APIClient api = new APIClient(Host, "tests");
        private readonly Driver driver;

        // One driver for these tests: the server takes a new driver while the last one's pipes close.
        private static Driver shared;

        public TrackingApiTests()
        {
            Environment.CurrentDirectory = StreamingServer.Folder;
            driver = SharedDriver();
        }

        /// <summary>The driver of the tests on the server started in-process, connected and with nothing received yet.</summary>
        internal static Driver SharedDriver()
        {
            _ = StreamingServer.Router;
            // A new driver is made only when none exists or the last one's Closed is set. It then
            // takes packets, waiting up to 5 s for each, until a SetTargetFps packet arrives, and
            // fails the test if one wait runs out.
            if (shared == null || shared.Closed.IsSet)
            {
                shared = new Driver();
                shared.Connect();
                Packet p; // until the server writes to this driver
                do Assert.True(shared.Received.TryTake(out p, 5000), "the server does not write to the driver");
                while (p.Type != PacketType.SetTargetFps);
            }
            // Drains whatever is queued, so a test sees only packets sent after it starts.
            while (shared.Received.TryTake(out _)) { }
            return shared;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = oldDirectory;
        }

        private static ITrackingRouter Tracking => StreamingServer.Router.Tracking;

        private Packet Next(PacketType type, Func<Packet, bool> match = null)
        {
            // One 5 s deadline covers the whole search, not each packet. If 3 s pass on packets of
            // other types or that fail match, the next TryTake waits at most 2 s. Math.Max keeps
            // the wait from going negative once the deadline has passed.
            var end = DateTime.UtcNow.AddSeconds(5);
            while (driver.Received.TryTake(out var p, Math.Max(0, (int)(end - DateTime.UtcNow).TotalMilliseconds)))
                if (p.Type == type && (match == null || match(p)))
                    return p;
            throw new Xunit.Sdk.XunitException($"the driver got no such {type} packet");
        }

        /// <summary>
        /// Only the 32-byte HeadOrientation packets are taken as poses; the 5-byte ones carry a
        /// state change.
        /// </summary>
        private Packet NextHeadPose() => Next(PacketType.HeadOrientation, p => p.Length == 32);

        /// <summary>The driver gets this head pose (before 5 s pass).</summary>
        private void AssertPose(Quaternion q, Vector3 position)
        {
            // Floats 0 to 3 are read as a quaternion and 4 to 6 as a position. The absolute dot
            // product above 0.9999 accepts both q and -q, which give the same rotation. The
            // position must lie within 1e-4 of the expected one, and packets that fail either
            // check are skipped.
            Next(PacketType.HeadOrientation, p =>
            {
                if (p.Length != 32) return false;
                var f = Driver.HeadPose(p);
                return Math.Abs(Quaternion.Dot(new Quaternion(f[0], f[1], f[2], f[3]), q)) > 0.9999f
                       && Vector3.Distance(new Vector3(f[4], f[5], f[6]), position) < 1e-4;
            });
        }

        /// <summary>
        /// Reads the packet's bytes as the driver-side VRController struct.
        /// </summary>
        internal static DriverController Controller(Packet p) => ApiHelpers.ByteArrayToStruct<DriverController>(p.Data);

        private static T Ask<T>(object request)
        {
            // Opens a new REQ socket for each question and disposes it after one reply. A reply
            // that never comes therefore leaves no socket stuck in REQ's send-then-receive
            // lock-step.
            using (var socket = new RequestSocket($"tcp://{Host}:{Endpoints.APIControlPort}"))
            {
                socket.SendFrame(JsonConvert.SerializeObject(request));
                Assert.True(socket.TryReceiveFrameString(TimeSpan.FromSeconds(5), out var reply), "control endpoint did not answer");
                return JsonConvert.DeserializeObject<T>(reply);
            }
        }

        /// <summary>
        /// Single throws if the status lists the named endpoint not exactly once.
        /// </summary>
        internal static int StateOf(string endpoint) =>
            Ask<APIStatus>(new ControlRequestHeader { Code = RequestCode.RequestStatus, ProtocolVersion = 3 }).Endpoints.Single(e => e.Name == endpoint).Code;

        /// <summary>
        /// Polls every 50 ms and checks the condition once more after the deadline, so a condition
        /// that turns true at the very end still counts.
        /// </summary>
        internal static bool WaitUntil(Func<bool> condition, int timeoutMs = 5000)
        {
            var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(50);
            return condition();
        }

        /// <summary>
        /// The JSON request of the v1/v2 protocol. Its reply gives a tcp address with "localhost"
        /// rather than a port, and callers swap in Host before connecting.
        /// </summary>
        private static Old.Control.Responses.v1_2.EndpointCreated AskOld(string endpoint, int version) =>
            Ask<Old.Control.Responses.v1_2.EndpointCreated>(new Old.Control.Requests.v1_2.RequestEndpoint
            {
                Code = RequestCode.RequestEndpoint, ProtocolVersion = version, RequestedEndpointName = endpoint
            });

        /// <summary>
        /// The old protocol sends the struct's raw marshalled bytes and reads the reply the same
        /// way, waiting up to 7 s.
        /// </summary>
        private static TReply SendOld<TReply>(RequestSocket socket, object request)
        {
            socket.SendFrame(ApiHelpers.StructToByteArray(request));
            Assert.True(socket.TryReceiveFrameBytes(TimeSpan.FromSeconds(7), out var reply), "endpoint did not answer");
            return ApiHelpers.ByteArrayToStruct<TReply>(reply);
        }

        internal static byte[] Bytes(params float[] f)
        {
            // Floats are copied in memory order, four bytes each. For example, Bytes(0.25f) is 4
            // bytes and Bytes(0, 0.75f, 0) is 12.
            var b = new byte[f.Length * 4];
            Buffer.BlockCopy(f, 0, b, 0, b.Length);
            return b;
        }

        /// <summary>The server's pose matrix as PosePair flattens it: rotation, translation in elements 3, 7, 11.</summary>
        internal static float[] Matrix16(Quaternion q, Vector3 p)
        {
            var m = Matrix.RotationQuaternion(q);
            m.TranslationVector = p;
            // SharpDX keeps the translation in M41 to M43, and ToArray is row-major. Transposing
            // moves it to M14, M24 and M34, which are indexes 3, 7 and 11 of the array.
            m.Transpose();
            return m.ToArray();
        }

        /// <summary>
        /// The two rotations and the two positions differ, so each pose check shows which part a
        /// sample replaced and which it kept.
        /// </summary>
        private static readonly Quaternion Q1 = Quaternion.RotationYawPitchRoll(0.5f, 0.1f, 0), Q2 = Quaternion.RotationYawPitchRoll(-0.4f, 0, 0.2f);
        private static readonly Vector3 P1 = new Vector3(1, 2, 3), P2 = new Vector3(-0.5f, 1.6f, 0.25f);

        [Fact]
        public void ControlEndpointTellsEndpointStatesAndHandsThemOut()
        {
            var status = Ask<APIStatus>(new ControlRequestHeader { Code = RequestCode.RequestStatus, ProtocolVersion = 3 });
            // Requires all three endpoints, in this order, to be free, so earlier tests must have
            // given theirs back.
            Assert.Equal(new[] { EndpointNames.HeadTracking, EndpointNames.Controller, EndpointNames.Broadcast }, status.Endpoints.Select(e => e.Name));
            Assert.All(status.Endpoints, e => Assert.Equal(ResponseCode.OK, e.Code));

            var head = api.RequestEndpoint(EndpointNames.HeadTracking);
            Assert.Equal((ResponseCode.OK, Endpoints.APIHeadTrack, 15), (head.Code, head.Port, head.TimeoutSec));
            // Once held, the endpoint shows InUse in the status. A request from another app name
            // or over the old v2 protocol is refused with InUse.
            Assert.Equal(ResponseCode.InUse, StateOf(EndpointNames.HeadTracking));
            Assert.Equal(ResponseCode.InUse, new APIClient(Host, "another app").RequestEndpoint(EndpointNames.HeadTracking).Code);
            Assert.Equal(ResponseCode.InUse, AskOld(EndpointNames.HeadTracking, 2).Code);

            var controller = AskOld(EndpointNames.Controller, 2);
            Assert.Equal((ResponseCode.OK, $"tcp://localhost:{Endpoints.APIControllers}", 15), (controller.Code, controller.EndpointAddress, controller.TimeoutSec));
            Assert.Equal(ResponseCode.InUse, StateOf(EndpointNames.Controller));

            // Hands both endpoints back. The v3 Disconnect task is answered RequestedKillService,
            // and the v2 controller's TaskType 255 is answered with ReplyCode 255. The status is
            // then polled until both show OK again.
            using (var h = new ClientProxyBasePB($"tcp://{Host}:{head.Port}"))
                Assert.Equal((byte)HeadTrackingResponse.Response.RequestedKillService,
                    h.SendMessage<HeadTrackingResponse>(new HeadTrackingRequest { Version = 3, TaskType = (int)Task.Disconnect }, 5000).ReplyCode);
            using (var c = new RequestSocket(controller.EndpointAddress.Replace("localhost", Host)))
                Assert.Equal(255, SendOld<Old.v2.Controller.Responses.ControllerStateResponse>(c,
                    new Old.v2.Controller.Requests.ControllerRequest { Version = 2, TaskType = 255 }).ReplyCode);
            Assert.True(WaitUntil(() => StateOf(EndpointNames.HeadTracking) == ResponseCode.OK && StateOf(EndpointNames.Controller) == ResponseCode.OK));
        }

        [Fact]
        public void HeadTrackingV3PosesTasksAndTimeout()
        {
            var endpoint = api.RequestEndpoint(EndpointNames.HeadTracking);
            using (var head = new ClientProxyBasePB($"tcp://{Host}:{endpoint.Port}"))
            {
                HeadTrackingResponse Send(Task task, byte[] data = null) =>
                    head.SendMessage<HeadTrackingResponse>(new HeadTrackingRequest { Version = 3, TaskType = (int)task, Data = data }, 7000);
                const byte ok = (byte)HeadTrackingResponse.Response.OK, sending = (byte)HeadTrackingResponse.Response.SendingData;

                // Level head, then recenter: both yaw offsets are zero from here.
                Assert.Equal(ok, Send(Task.Full12DofMultipleMatrices, Bytes(Matrix16(Quaternion.Identity, Vector3.Zero))).ReplyCode);
                Assert.Equal(ok, Send(Task.Recenter).ReplyCode);
                Assert.Equal((0f, 0f), (Tracking.RecenterYawOffset, Tracking.ApiYawOffset));
                // Waits up to 1 s for one packet from the recenter and then drains the rest, so
                // the pose checks below see only new packets.
                driver.Received.TryTake(out _, 1000);
                while (driver.Received.TryTake(out _)) { }

                // Each pose format the server accepts; a sample keeps the part it does not carry.
                Send(Task.Full12DofMultipleMatrices, Bytes(Matrix16(Q1, P1)));
                AssertPose(Q1, P1);
                // A position-only sample: the rotation stays Q1 and the position becomes P2.
                Send(Task.PositionalPose16, Bytes(P2.X, P2.Y, P2.Z));
                AssertPose(Q1, P2);
                // A rotation-only matrix: its rotation Q2 is taken, its translation P1 is ignored,
                // and the position stays P2.
                Send(Task.RotationalLaserMatrix, Bytes(Matrix16(Q2, P1)));
                AssertPose(Q2, P2);
                var m = Matrix.RotationQuaternion(Q1);
                // Nine floats of the rotation, in the order M11, M21, M31, M12 and so on, which
                // gives Q1 again with the position kept at P2.
                Send(Task.RotationalSteamLaserMatrix, Bytes(m.M11, m.M21, m.M31, m.M12, m.M22, m.M32, m.M13, m.M23, m.M33));
                AssertPose(Q1, P2);
                // Pitch 0.1 and yaw 0.5 are the same angles Q1 was built from, so this sample
                // reads back as Q1 at P1.
                Send(Task.Positional7DoFEuler, Bytes(0.1f, 0.5f, 0, P1.X, P1.Y, P1.Z)); // pitch, yaw, roll, position
                AssertPose(Q1, P1);
                Assert.Equal(ok, Send(Task.Positional7DoFQuaternion, Bytes(Q2.X, Q2.Y, Q2.Z, Q2.W, P2.X, P2.Y, P2.Z)).ReplyCode);
                AssertPose(Q2, P2);

                // Sync request (a pose is pending) and latest pose: 16 floats, translation at 3, 7, 11.
                var sync = Send(Task.RequestSync);
                Assert.Equal(sending, sync.ReplyCode);
                // The sync reply carries the last full pose as 16 floats, equal to Matrix16(Q2,
                // P2) within 1e-4 each.
                Assert.Equal(Matrix16(Q2, P2), sync.Data, new FloatComparer());
                var latest = Send(Task.RequestLatestPose);
                Assert.Equal((sending, P2.X, P2.Y, P2.Z), (latest.ReplyCode, latest.Data[3], latest.Data[7], latest.Data[11]));

                // Async yaw offset: a 4-byte yaw, or the second float of 12 bytes; then reset.
                Send(Task.ApplyAsyncOffset, Bytes(0.25f));
                Assert.Equal(0.25f, Tracking.ApiYawOffset);
                Send(Task.ApplyAsyncOffset, Bytes(0, 0.75f, 0));
                Assert.Equal(0.75f, Tracking.ApiYawOffset);
                Assert.Equal(ok, Send(Task.ResetAsyncOffset).ReplyCode);
                Assert.Equal(0f, Tracking.ApiYawOffset);

                // Recenter facing yaw -0.4: the next pose sent reads as facing ahead.
                Send(Task.Full12DofMultipleMatrices, Bytes(Matrix16(Quaternion.RotationYawPitchRoll(-0.4f, 0, 0), P1)));
                Send(Task.Recenter);
                // The offset is stored as +0.4, the negation of the facing yaw, and is compared to
                // 4 decimal places.
                Assert.Equal(0.4f, Tracking.RecenterYawOffset, 4);
                while (driver.Received.TryTake(out _)) { }
                Send(Task.PositionalPose16, Bytes(P2.X, P2.Y, P2.Z));
                // The position-only sample keeps the yaw of -0.4, and with the offset of +0.4
                // added it sums to 0, so the rotation reads as identity at P2.
                AssertPose(Quaternion.Identity, P2);

                // Change state reaches the driver as a 5-byte head packet: the state, then 254.
                Assert.Equal(ok, Send(Task.ChangeState, new byte[] { 3 }).ReplyCode);
                var state = Next(PacketType.HeadOrientation, p => p.Length == 5);
                // Byte 0 is the state sent, and bytes 1 to 4, read as an Int32, are 254.
                Assert.Equal((3, 254), (state.Data[0], BitConverter.ToInt32(state.Data, 1)));
                // Task code 60 is answered InvalidRequestCode.
                Assert.Equal((byte)HeadTrackingResponse.Response.InvalidRequestCode, Send((Task)60).ReplyCode);

                // Level head and recenter again: the tests after this one start with no yaw offset.
                Send(Task.Full12DofMultipleMatrices, Bytes(Matrix16(Quaternion.Identity, Vector3.Zero)));
                Send(Task.Recenter);
                Assert.Equal(0f, Tracking.RecenterYawOffset);

                Assert.Equal((byte)HeadTrackingResponse.Response.RequestedKillService, Send(Task.Disconnect).ReplyCode);
                Assert.True(WaitUntil(() => StateOf(EndpointNames.HeadTracking) == ResponseCode.OK));
                // After the disconnect, the head router is back in InternalOnly mode.
                Assert.Equal(HeadRouter.WorkingMode.InternalOnly, ((HeadRouter)Tracking.Head).Mode);
            }

            // A client that stays silent past the endpoint's timeout loses it.
            endpoint = api.RequestEndpoint(EndpointNames.HeadTracking);
            // The client requests the endpoint and sends nothing. The status is polled for up to
            // TimeoutSec + 5 s, and the release must come between TimeoutSec − 1 and TimeoutSec +
            // 5 s after the request; with a timeout of 15 that is 14 to 20 s.
            var taken = DateTime.UtcNow;
            Assert.Equal(ResponseCode.InUse, StateOf(EndpointNames.HeadTracking));
            Assert.True(WaitUntil(() => StateOf(EndpointNames.HeadTracking) == ResponseCode.OK, (endpoint.TimeoutSec + 5) * 1000));
            Assert.InRange((DateTime.UtcNow - taken).TotalSeconds, endpoint.TimeoutSec - 1, endpoint.TimeoutSec + 5);
        }

        [Fact]
        public void HeadTrackingThroughTheOldStructs()
        {
            var endpoint = AskOld(EndpointNames.HeadTracking, 2);
            Assert.Equal($"tcp://localhost:{Endpoints.APIHeadTrack}", endpoint.EndpointAddress);
            using (var socket = new RequestSocket(endpoint.EndpointAddress.Replace("localhost", Host)))
            {
                Old.v2.HeadTracking.Responses.HeadTrackingResponse Send(Task task, params float[] data)
                {
                    // The old struct's Data is always 64 bytes, with DataLength giving the bytes
                    // used; three floats give 12. More than 16 floats would make BlockCopy throw.
                    var bytes = new byte[64];
                    Buffer.BlockCopy(data, 0, bytes, 0, data.Length * 4);
                    return SendOld<Old.v2.HeadTracking.Responses.HeadTrackingResponse>(socket, new Old.v2.HeadTracking.Requests.HeadTrackingRequest
                    {
                        Version = 2, TaskType = (byte)task, DataLength = data.Length * 4, Data = bytes
                    });
                }

                // Clears the yaw offset and recenters on a level head. The drain then ends only
                // after 500 ms pass with no packet.
                Send(Task.ResetAsyncOffset);
                Send(Task.Full12DofMultipleMatrices, Matrix16(Quaternion.Identity, Vector3.Zero));
                Send(Task.Recenter);
                while (driver.Received.TryTake(out _, 500)) { }

                Assert.Equal((byte)0, Send(Task.Full12DofMultipleMatrices, Matrix16(Q1, P1)).ReplyCode);
                AssertPose(Q1, P1);
                Send(Task.PositionalPose16, P2.X, P2.Y, P2.Z);
                AssertPose(Q1, P2);

                var latest = Send(Task.RequestLatestPose);
                // The latest pose comes back with ReplyCode 1 and 64 bytes, which are the 16
                // floats of Matrix16(Q1, P2).
                Assert.Equal(((byte)1, 64), (latest.ReplyCode, latest.DataLength));
                Assert.Equal(Matrix16(Q1, P2), latest.Data, new FloatComparer());

                Send(Task.ApplyAsyncOffset, 0.5f);
                Assert.Equal(0.5f, Tracking.ApiYawOffset);
                Send(Task.ResetAsyncOffset);
                // ChangeState reads its first data byte. Passing the float whose bytes are 2, 0,
                // 0, 0 puts 2 there, and the driver gets state 2.
                Send(Task.ChangeState, BitConverter.ToSingle(new byte[] { 2, 0, 0, 0 }, 0));
                Assert.Equal(2, Next(PacketType.HeadOrientation, p => p.Length == 5).Data[0]);

                Assert.Equal((byte)HeadTrackingResponse.Response.RequestedKillService, Send(Task.Disconnect).ReplyCode);
                Assert.True(WaitUntil(() => StateOf(EndpointNames.HeadTracking) == ResponseCode.OK));
            }
        }

        [Fact]
        public void ControllerStatesReachTheDriverAndHapticPulsesTheSubscribers()
        {
            // v3: a rotation-only controller, placed by the arm model.
            var endpoint = api.RequestEndpoint(EndpointNames.Controller);
            Assert.Equal(ResponseCode.OK, endpoint.Code);
            using (var controllers = new ClientProxyBasePB($"tcp://{Host}:{endpoint.Port}"))
            {
                var reply = controllers.SendMessage<ControllerStateResponse>(new ControllerStateRequest
                {
                    Version = 3,
                    ControllerState = new VRController
                    {
                        ControllerId = 21, SuggestedHand = HandType.Left, HeadRelation = HeadRelation.Unrelated,
                        Orientation = new[] { 0f, 0f, 0f, 1f }
                    }
                }, 5000);
                // An accepted controller state is answered RequestController, and the End task is
                // answered ShutdownAPI.
                Assert.Equal(RequestCode.RequestController, reply.ReplyCode);
                var c = Controller(Next(PacketType.ControllerData, p => Controller(p).ControllerId == 21));
                Assert.Equal((0, 1), (c.Status, c.Role));
                // Only a rotation was sent, yet the driver's matrix has negative values at indexes
                // 3 and 11, the x and z of its translation.
                Assert.True(c.OrientationMatrix[3] < 0 && c.OrientationMatrix[11] < 0, "left hand in front: " + string.Join(" ", c.OrientationMatrix));

                Assert.Equal(RequestCode.ShutdownAPI, controllers.SendMessage<ControllerStateResponse>(
                    new ControllerStateRequest { Version = 3, TaskType = RequestTypes.End }, 5000).ReplyCode);
                Assert.True(WaitUntil(() => StateOf(EndpointNames.Controller) == ResponseCode.OK));
            }

            // v1: the old struct, a 6-DoF matrix.
            var old = AskOld(EndpointNames.Controller, 1);
            using (var socket = new RequestSocket(old.EndpointAddress.Replace("localhost", Host)))
            {
                var state = new Old.v1.Controller.Requests.ControllerState { ControllerId = 22, OrientationMatrix = Matrix16(Q1, P1) };
                // Sets bit 33 in the pressed mask. The driver must get the same mask, the sent
                // matrix within 1e-4 and Role 0.
                state.ButtonState.ulButtonPressed = 1UL << 33;
                var reply = SendOld<Old.v1.Controller.Responses.ControllerStateResponse>(socket,
                    new Old.v1.Controller.Requests.ControllerRequest { Version = 1, ControllerState = state });
                // A v1 reply echoes Version 1 with ReplyCode 0. A TaskType of 255 ends the session
                // and is answered 255.
                Assert.Equal((1, 0), (reply.Version, (int)reply.ReplyCode));
                var c = Controller(Next(PacketType.ControllerData, p => Controller(p).ControllerId == 22));
                Assert.Equal(Matrix16(Q1, P1), c.OrientationMatrix, new FloatComparer());
                Assert.Equal((1UL << 33, 0), (c.ButtonState.ulButtonPressed, c.Role));
                Assert.Equal(255, SendOld<Old.v1.Controller.Responses.ControllerStateResponse>(socket,
                    new Old.v1.Controller.Requests.ControllerRequest { Version = 1, TaskType = 255 }).ReplyCode);
                Assert.True(WaitUntil(() => StateOf(EndpointNames.Controller) == ResponseCode.OK));
            }

            // The driver's haptic pulse, on the broadcast endpoint's "haptic" topic.
            // Another app of this process may hold the endpoint already: a publisher reaches every subscriber.
            var broadcast = api.RequestEndpoint(EndpointNames.Broadcast);
            Assert.Contains(broadcast.Code, new[] { ResponseCode.OK, ResponseCode.InUse });
            using (var subscriber = new SubscriberSocket($"tcp://{Host}:{Endpoints.APIBroadcast}"))
            {
                subscriber.Subscribe("haptic");
                string topic = null;
                byte[] body = null;
                // A SUB socket misses messages published before its subscription takes effect. The
                // pulse is therefore sent up to 25 times, each followed by a 200 ms receive, about
                // 5 s in all, and stops at the first topic received.
                for (var i = 0; i < 25 && topic == null; i++)
                {
                    driver.SendHaptic(21, 400, 123456);
                    if (subscriber.TryReceiveFrameString(TimeSpan.FromMilliseconds(200), out topic))
                        body = subscriber.ReceiveFrameBytes();
                }
                Assert.Equal("haptic", topic);
                // The frame after the topic is a protobuf HapticPulse carrying the controller id,
                // the length in microseconds and the timestamp sent.
                var pulse = ProtoBuf.Serializer.Deserialize<HapticPulse>(new System.IO.MemoryStream(body));
                Assert.Equal((21, 400u, 123456u), (pulse.ControllerId, pulse.LengthUs, pulse.TimestampUs));
            }
        }

        [Fact]
        public void VridgeRemoteMovesHeadAndControllerAndReadsThePose()
        {
            using (var remote = new VridgeRemote(Host, "tests"))
            {
                // Clears the API yaw offset before the head is moved.
                Tracking.ResetYawApiOffset();
                remote.Head.SetPosition(0.1f, 1.7f, -0.2f);
                var sent = Driver.HeadPose(NextHeadPose());
                Assert.Equal((0.1f, 1.7f, -0.2f), (sent[4], sent[5], sent[6]));
                var pose = remote.Head.GetCurrentPose();
                // GetCurrentPose returns the 16-float layout of Matrix16, so the position set
                // comes back at indexes 3, 7 and 11.
                Assert.Equal((0.1f, 1.7f, -0.2f), (pose[3], pose[7], pose[11]));

                remote.Controller.SetControllerState(23, HeadRelation.Unrelated, HandType.Right, System.Numerics.Quaternion.Identity,
                    new System.Numerics.Vector3(0.3f, 1.2f, -0.4f), 0.5, -0.5, 1, true, false, true, false, false, true);
                var c = Controller(Next(PacketType.ControllerData, p => Controller(p).ControllerId == 23));
                Assert.Equal((0.3f, 1.2f, -0.4f), (c.OrientationMatrix[3], c.OrientationMatrix[7], c.OrientationMatrix[11]));
                // For the values passed, the expected pressed mask has bits 1 and 33 set, axis 0
                // has x 0.5, axis 1 has x 1 and Role is 0.
                Assert.Equal((1UL << 1 | 1UL << 33, 0.5f, 1f, 0), (c.ButtonState.ulButtonPressed, c.ButtonState.rAxis0.x, c.ButtonState.rAxis1.x, c.Role));
            }

            // Disposed, it lets the endpoints go: the same app has them again at once, the next app once they are closed.
            using (var remote = new VridgeRemote(Host, "tests"))
                Assert.NotNull(remote.Head.GetCurrentPose());
            // After the second remote is disposed, both endpoints must show OK again within 5 s.
            Assert.True(WaitUntil(() => StateOf(EndpointNames.HeadTracking) == ResponseCode.OK && StateOf(EndpointNames.Controller) == ResponseCode.OK));
        }

        [Fact]
        public void VridgeRemoteOutlivesItsEndpointGoingAndIsAnsweredOnceItIsBack()
        {
            // The server's side goes as when the server stops (the shared server stays for the other tests).
            void StopHeadEndpoint()
            {
                // A separate proxy sends Disconnect on the head port. This frees the endpoint on
                // the server's side while the remote still holds its connection.
                using (var head = new ClientProxyBasePB($"tcp://{Host}:{Endpoints.APIHeadTrack}"))
                    head.SendMessage<HeadTrackingResponse>(new HeadTrackingRequest { Version = 3, TaskType = (int)Task.Disconnect }, 5000);
                Assert.True(WaitUntil(() => StateOf(EndpointNames.HeadTracking) == ResponseCode.OK));
            }

            using (var remote = new VridgeRemote(Host, "tests"))
            {
                remote.Head.SetPosition(0f, 1.7f, 0f);
                StopHeadEndpoint();
                // Once the endpoint is gone, SetPosition throws TimeoutException instead of
                // returning.
                Assert.Throws<TimeoutException>(() => remote.Head.SetPosition(0f, 1.7f, 0f));
                Thread.Sleep(3000); // the keep-alive misses its replies too
                Assert.Throws<TimeoutException>(() => remote.Head.SetPosition(0f, 1.7f, 0f));

                // The same app name "tests" gets the endpoint again. After that the remote's
                // SetPosition goes through without throwing.
                Assert.Equal(ResponseCode.OK, api.RequestEndpoint(EndpointNames.HeadTracking).Code);
                remote.Head.SetPosition(0f, 1.7f, 0f);
            }
            // Disposing the remote must free the head endpoint, and the message "endpoint held"
            // shows if it does not.
            Assert.True(WaitUntil(() => StateOf(EndpointNames.HeadTracking) == ResponseCode.OK), "endpoint held");
        }

        private class FloatComparer : System.Collections.Generic.IEqualityComparer<float>
        {
            /// <summary>
            /// Floats within 1e-4 count as equal. GetHashCode returns 0 for all values, so hashing
            /// can never separate two values that Equals treats as the same.
            /// </summary>
            public bool Equals(float a, float b) => Math.Abs(a - b) < 1e-4;
            public int GetHashCode(float f) => 0;
        }
    }
}
