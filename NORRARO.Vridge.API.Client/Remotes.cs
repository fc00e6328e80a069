/*
 * VridgeRemote asks the control endpoint for an endpoint the first time Head or Controller is
 * read, connects a keep-alive protobuf proxy to the port in the reply, and caches that proxy.
 * Dispose sends each open endpoint its disconnect or end request, then closes the sockets.
 * HeadRemote sends positions and reads back the latest pose. ControllerRemote packs buttons into
 * OpenVR bit masks and axes, and sends the pose both as a quaternion and as a matrix built by
 * PoseConverter.
 */
using System;
using System.Numerics;
using NORRARO.Vridge.API.Client.Converters;
using NORRARO.Vridge.API.Client.Messages;
using NORRARO.Vridge.API.Client.Messages.BasicTypes;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;
using NORRARO.Vridge.API.Client.Messages.OpenVR;
using NORRARO.Vridge.API.Client.Messages.v3.Controller;
using NORRARO.Vridge.API.Client.Messages.v3.Controller.Requests;
using NORRARO.Vridge.API.Client.Messages.v3.Controller.Responses;
using NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Requests;
using NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Responses;
using NORRARO.Vridge.API.Client.Proxy;

namespace NORRARO.Vridge.API.Client.Converters
{
    public static class PoseConverter
    {
        /// <summary>Row-major 4x4 pose matrix (translation in the last column) from rotation and position.</summary>
        public static float[] ToMatrix(Quaternion q, Vector3 p)
        {
            // System.Numerics uses row vectors, so the rotation is transposed into column form.
            // The identity quaternion with p = (1, 2, 3) gives 1,0,0,1, 0,1,0,2, 0,0,1,3, 0,0,0,1,
            // with translation at indices 3, 7 and 11.
            var m = Matrix4x4.CreateFromQuaternion(q);
            return new[] { m.M11, m.M21, m.M31, p.X, m.M12, m.M22, m.M32, p.Y, m.M13, m.M23, m.M33, p.Z, 0f, 0f, 0f, 1f };
        }
    }
}

namespace NORRARO.Vridge.API.Client.Remotes
{
    /// <summary>High-level client: head and controller endpoints (v3) reached through the control endpoint.</summary>
    public class VridgeRemote : IDisposable
    {
        /// <summary>
        /// Every endpoint exchange uses this timeout, including the goodbye requests in Dispose.
        /// </summary>
        private const int TimeoutMs = 1000;
        private readonly APIClient api;
        private HeadRemote head;
        private ControllerRemote controller;

        public VridgeRemote(string host, string appName)
        {
            api = new APIClient(host, appName);
        }

        /// <summary>Null when the endpoint cannot be had.</summary>
        public HeadRemote Head => head ?? (head = Open(EndpointNames.HeadTracking, a => new HeadRemote(a)));

        /// <summary>
        /// A refused endpoint yields null that is not cached, so each later read asks the control
        /// endpoint again; an unanswered control request throws TimeoutException out of the getter.
        /// </summary>
        public ControllerRemote Controller => controller ?? (controller = Open(EndpointNames.Controller, a => new ControllerRemote(a)));

        private T Open<T>(string name, Func<string, T> create) where T : class
        {
            var reply = api.RequestEndpoint(name);
            // NotAvailable, InUse and ServerOutdated all give null; the port comes from the reply
            // and the host from the client.
            return reply.Code == Messages.Control.Responses.ResponseCode.OK ? create($"tcp://{api.Ip}:{reply.Port}") : null;
        }

        /// <summary>Lets the endpoints go for the next app; a server that no longer answers lets them time out.</summary>
        public void Dispose()
        {
            // Only timeouts and NetMQ errors are caught; any other exception leaves Dispose before
            // the sockets below are closed.
            try { head?.SendMessage<HeadTrackingResponse>(new HeadTrackingRequest { Version = 3, TaskType = (int)HeadTrackingRequest.Task.Disconnect }, TimeoutMs); }
            catch (Exception e) when (e is TimeoutException || e is NetMQ.NetMQException) { }
            try { controller?.SendMessage<ControllerStateResponse>(new ControllerStateRequest { Version = 3, TaskType = RequestTypes.End }, TimeoutMs); }
            catch (Exception e) when (e is TimeoutException || e is NetMQ.NetMQException) { }
            // The goodbye sends above need the sockets, so these proxies are disposed after them;
            // clearing the fields lets a later read of Head or Controller open the endpoint anew.
            head?.Dispose();
            controller?.Dispose();
            head = null;
            controller = null;
        }

        public class HeadRemote : ClientProxyBasePB
        {
            internal HeadRemote(string address) : base(address, true) { }

            public void SetPosition(float x, float y, float z)
            {
                // Three 4-byte floats make 12 bytes, and BlockCopy counts in bytes, not elements.
                var data = new byte[12];
                Buffer.BlockCopy(new[] { x, y, z }, 0, data, 0, 12);
                // The reply is parsed but its code is not checked; only a missing reply throws.
                SendMessage<HeadTrackingResponse>(new HeadTrackingRequest
                {
                    Version = 3, TaskType = (int)HeadTrackingRequest.Task.PositionalPose16, Data = data
                }, TimeoutMs);
            }

            /// <summary>Latest 16-float pose, or null when none is available yet.</summary>
            public float[] GetCurrentPose()
            {
                var reply = SendMessage<HeadTrackingResponse>(new HeadTrackingRequest
                {
                    Version = 3, TaskType = (int)HeadTrackingRequest.Task.RequestLatestPose
                }, TimeoutMs);
                // Any other code, such as HeadTrackingDataRequestedButNotYetAvailable, gives null
                // instead of throwing.
                return reply.ReplyCode == (byte)HeadTrackingResponse.Response.SendingData ? reply.Data : null;
            }
        }

        public class ControllerRemote : ClientProxyBasePB
        {
            // OpenVR button ids
            private const int System = 0, Menu = 1, Grip = 2, Touchpad = 32, Trigger = 33;

            internal ControllerRemote(string address) : base(address, true) { }

            public void SetControllerState(int controllerId, HeadRelation headRelation, HandType suggestedHand,
                Quaternion orientation, Vector3 position, double analogX, double analogY, double analogTrigger,
                bool isMenuPressed, bool isSystemPressed, bool isTriggerPressed, bool isGripPressed,
                bool isTouchpadPressed, bool isTouchpadTouched)
            {
                // Each pressed button sets bit 1 << id; trigger and touchpad pressed give 2^33 +
                // 2^32 = 0x300000000.
                ulong pressed = Bit(System, isSystemPressed) | Bit(Menu, isMenuPressed) | Bit(Grip, isGripPressed)
                                | Bit(Touchpad, isTouchpadPressed) | Bit(Trigger, isTriggerPressed);
                // Every pressed button also counts as touched, and a touched touchpad adds bit 32
                // on its own; unPacketNum stays 0.
                var buttons = new VRControllerState_t
                {
                    ulButtonPressed = pressed,
                    ulButtonTouched = pressed | Bit(Touchpad, isTouchpadTouched),
                    rAxis0 = new VRControllerAxis_t { x = (float)analogX, y = (float)analogY },
                    rAxis1 = new VRControllerAxis_t { x = (float)analogTrigger }
                };
                // TaskType stays 0, and Status 0 is TrackedDeviceStatus.Active.
                SendMessage<ControllerStateResponse>(new ControllerStateRequest
                {
                    Version = 3,
                    ControllerState = new VRController
                    {
                        ControllerId = controllerId,
                        Status = 0,
                        HeadRelation = headRelation,
                        SuggestedHand = suggestedHand,
                        Orientation = new[] { orientation.X, orientation.Y, orientation.Z, orientation.W },
                        Position = new[] { position.X, position.Y, position.Z },
                        OrientationMatrix = PoseConverter.ToMatrix(orientation, position),
                        ButtonState = buttons
                    }
                }, TimeoutMs);
            }

            /// <summary>
            /// C# masks a ulong shift count to its low six bits, so an id of 64 or more would set
            /// the wrong bit; the ids used here run from 0 to 33.
            /// </summary>
            private static ulong Bit(int id, bool on) => on ? 1UL << id : 0UL;
        }
    }
}
