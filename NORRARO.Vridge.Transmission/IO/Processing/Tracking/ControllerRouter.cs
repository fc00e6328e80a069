/*
 * Receives controller pose, button and status updates, filters them, turns orientation-only (3DoF)
 * input into a full pose, and forwards each accepted update as a ControllerData packet to the
 * Gamewarp input hook and the VR stream. A ControllerWatchdog built in the constructor reports
 * silent controllers back into UpdateControllerData as deactivated, so that method runs both on
 * its callers' threads and on the watchdog's timer thread. Controllers whose pose is locked in
 * head space are not sent directly. They are stored and replayed by SendStickyControllers, which
 * converts them into room space against a head pose and re-enters UpdateControllerData. The matrix
 * overload turns a flat 4x4 array into a quaternion and a position before taking the main path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using SharpDX;
using NORRARO.Vridge.API.Client.Messages.BasicTypes;
using NORRARO.Vridge.API.Client.Messages.OpenVR;
using NORRARO.Vridge.API.Client.Messages.v3;
using NORRARO.Vridge.API.Client.Messages.v3.Controller;
using NORRARO.Vridge.API.Server;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC.Tracking;
using NORRARO.Vridge.API.Server.Utils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.Transmission.Utils;
using VRController = NORRARO.Vridge.API.Server.VridgeInterop.OpenVR.VRController;

namespace NORRARO.Vridge.Transmission.IO.Processing.Tracking
{
    internal class ControllerRouter : IControllerRouter
    {
        /// <summary>
        /// Raised by SendHapticPulse with the id, duration and timestamp exactly as given; with no
        /// subscribers the pulse is simply lost.
        /// </summary>
        public event EventHandler<(int controllerId, ushort pulseDuration, uint pulseTimestamp)> OnHapticPulse;

        private readonly TrackingRouter trackingRouter;
        private readonly DofRemapper dofRemapper;

        /// <summary>
        /// Head pose last given to SendStickyControllers, reused whenever a head-locked update
        /// arrives; it stays null until the first non-null call, and while null nothing sticky is
        /// sent.
        /// </summary>
        private IPosePair lastStickyReferenceHeadPose;

        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        /// <summary>
        /// Last nonzero timestamp seen per controller id, used to drop packets that repeat it.
        /// </summary>
        private readonly Dictionary<int, double> controllerTimestamps = new Dictionary<int, double>();
        /// <summary>
        /// Ids whose last accepted status was not Deactivated, so a deactivation is forwarded only
        /// once per active period.
        /// </summary>
        private readonly HashSet<int> activeControllers = new HashSet<int>();

        /// <summary>
        /// Head-locked controllers by id, holding the last packet built and whether it came without
        /// a position; every access locks the dictionary itself.
        /// </summary>
        private readonly Dictionary<int, (VRController controllerData, bool wasIn3DoF)> stickyControllers =
            new Dictionary<int, (VRController, bool)>();

        private readonly ControllerWatchdog watchdog;

        public ControllerRouter(TrackingRouter trackingRouter)
        {
            this.trackingRouter = trackingRouter;
            dofRemapper = new DofRemapper(trackingRouter);
            watchdog = new ControllerWatchdog(this);
        }

        public void UpdateControllerData(int controllerId, int status, float[] orientation, float[] position,
            VRControllerState_t buttonState, double[] velocity, double[] acceleration, HeadRelation headRelation,
            HandType suggestedHand, double? timestamp = null, double? poseTimeOffset = null, bool isStickyAutoUpdate = false,
            int controllerType = 0)
        {
            // Only real input refreshes the watchdog, so a head-locked controller that goes silent
            // still times out even though replays continue, and the resulting Deactivated update
            // removes it from stickyControllers.
            if (!isStickyAutoUpdate)
                watchdog.KeepAlive(controllerId, status, buttonState, headRelation, suggestedHand);

            // Temp fix
            if (orientation.Any(float.IsNaN))
                return;

            // If timestamp hasn't changed on same controller, ignore packet, new pose will still be extrapolated
            if (timestamp.HasValue && timestamp.Value >= double.Epsilon)
            {
                // Null timestamps or ones below double.Epsilon skip this check entirely.
                if (controllerTimestamps.ContainsKey(controllerId))
                {
                    var prevTimestamp = controllerTimestamps[controllerId];
                    // The new value is stored before comparing, so a duplicate still refreshes it.
                    // Example: previous 12.000000, new 12.000004, difference 0.000004 < 0.00001,
                    // packet dropped.
                    controllerTimestamps[controllerId] = timestamp.Value;

                    if (Math.Abs(prevTimestamp - timestamp.Value) < 0.00001)
                        return;
                }
                else
                {
                    controllerTimestamps.Add(controllerId, timestamp.Value);
                }
            }

            // We keep track of active controllers.
            // Once one gets powered off, we ignore it.
            // It will get kept alive is turned on again.
            if (status == (int)TrackedDeviceStatus.Deactivated)
            {
                // A Deactivated status for an id that is not active is dropped, e.g. a watchdog
                // timeout for a controller already reported off.
                if (!activeControllers.Contains(controllerId))
                    return;
                activeControllers.Remove(controllerId);
            }
            else
            {
                // Any other status marks the controller active again.
                activeControllers.Add(controllerId);
            }

            IPosePair pose = new PosePair(new Quaternion(orientation),
                position != null ? new Vector3(position) : Vector3.Zero);
            // Both offset flags are set only for RelativeToInFrontOfHead and cleared for every
            // other relation.
            pose = pose.WithOffsets(headRelation == HeadRelation.RelativeToInFrontOfHead,
                headRelation == HeadRelation.RelativeToInFrontOfHead);

            // A missing position means 3DoF input. The arm model overwrites the pose's orientation
            // and position from the head's latest pose, and sticky replays make it snap its body
            // rotation.
            if (position == null)
                dofRemapper.Remap3To6Dof(pose, suggestedHand,
                    Router.Instance.Tracking.Head.LatestOffsetPose,
                    isStickyAutoUpdate);
            // With a usable timestamp the caller's velocity is replaced by one derived from the
            // new position and time; otherwise the given velocity, possibly null, is sent.
            if (timestamp is { } && timestamp.Value > double.Epsilon)
                velocity = KineticExtrapolator.DeriveVelocity(controllerId, pose.Position.Value, timestamp.Value);

            // Role is 1 for Left and 0 for any other hand; replays map it back, so a non-Left hand
            // is replayed as Right.
            var controllerData = new VRController
            {
                ControllerId = controllerId,
                Status = status,
                ButtonState = buttonState,
                OrientationMatrix = pose.ToColumnMajorFlattenArray(),
                Acceleration = acceleration,
                Velocity = velocity,
                Role = suggestedHand == HandType.Left ? 1 : 0,
                PoseTimeOffset = poseTimeOffset ?? VridgeSettings.Current.ControllerPoseAgeDefault,
                ControllerType = controllerType
            };

            // Deactivation ends sticky replay for that controller before the head-locked check
            // below.
            if (stickyControllers.ContainsKey(controllerId) && status == (int)TrackedDeviceStatus.Deactivated)
                lock (stickyControllers)
                    stickyControllers.Remove(controllerId);
            
            // An Active head-locked update is stored and all stored controllers are replayed
            // against the last head pose; the raw head-space packet is never sent. Head-locked
            // updates with other statuses fall through and are sent unchanged.
            if (headRelation == HeadRelation.LockedInHeadSpace)
                lock (stickyControllers)
                    if (status == (int)TrackedDeviceStatus.Active)
                    {
                        stickyControllers[controllerId] = (controllerData, position is null);
                        SendStickyControllers(lastStickyReferenceHeadPose);
                        return;
                    }

            // The null-conditional calls let this run when no Gamewarp input is present.
            Router.Instance.Gamewarp?.Input?.OnControllerData(controllerData);

            try
            {
                Router.Instance.SendVrPacket(new NORRARO.Shared.Config.Vridge.Network.Packet(NORRARO.Shared.Config.Vridge.Network.PacketType.ControllerData, API.Server.Helpers.StructToByteArray(controllerData)));
            }
            catch (InvalidOperationException)
            {
                // If sending throws InvalidOperationException the packet is dropped and the
                // calling thread pauses 100 ms; Gamewarp has already received it.
                Thread.Sleep(100);
            }
        }

        public void SendHapticPulse(int controllerId, ushort pulseDuration, uint pulseTimestamp) => OnHapticPulse?.Invoke(this, (controllerId, pulseDuration, pulseTimestamp));

        public void SendStickyControllers(IPosePair headPose)
        {
            if (headPose is null)
                return;

            lock (stickyControllers)
                foreach (var entry in stickyControllers.Values)
                {
                    // The stored matrix is inverted to recover the rotation, while elements 3, 7
                    // and 11 of the stored flat array are read as the translation.
                    Matrix inverted = new Matrix(entry.controllerData.OrientationMatrix);
                    inverted.Invert();

                    var orientation = Quaternion.RotationMatrix(inverted); // reverse rotation of the controller
                    var translation = new Vector3(entry.controllerData.OrientationMatrix[3],
                        entry.controllerData.OrientationMatrix[7], entry.controllerData.OrientationMatrix[11]); // reverse the translation of the controller

                    IPosePair pose = new PosePair(orientation, translation);
                    // The controller's head-space position is rotated by the head orientation and
                    // moved by the head position into room space.
                    pose.Position = Math3D.QuatMulVector(headPose.Orientation.Value, pose.Position.Value) +
                                    headPose.Position;
                    // Only entries that had a position take on the head's rotation; 3DoF entries
                    // keep their orientation and are replayed without a position, so the arm model
                    // runs again for them.
                    if (!entry.wasIn3DoF)
                        pose.Orientation = headPose.Orientation.Value * pose.Orientation;

                    var orientationArray = new[]
                    {
                                            pose.Orientation.Value.X,
                                            pose.Orientation.Value.Y,
                                            pose.Orientation.Value.Z,
                                            pose.Orientation.Value.W
                                        };
                    var positionArray = new[] { pose.Position.Value.X, pose.Position.Value.Y, pose.Position.Value.Z };
                    // Re-entering with LockedInRoomSpace keeps the replay out of the sticky
                    // branch, so it sends instead of looping. The fresh stopwatch time passes the
                    // duplicate check, and the flag skips the watchdog. The same thread takes the
                    // stickyControllers lock again, which C# locks allow.
                    UpdateControllerData(entry.controllerData.ControllerId, 0, orientationArray,
                        entry.wasIn3DoF ? null : positionArray, entry.controllerData.ButtonState, null, null,
                        HeadRelation.LockedInRoomSpace,
                        entry.controllerData.Role == 1 ? HandType.Left : HandType.Right,
                        stopwatch.Elapsed.TotalSeconds, entry.controllerData.PoseTimeOffset, true);
                }

            // Stored only after a non-null pose has been replayed.
            lastStickyReferenceHeadPose = headPose;
        }

        // Convenience method for plugin C++ compatibility
        public void UpdateControllerData(int controllerId, int status, float[] orientationMatrix, VRControllerState_t buttonState,
            double[] velocity, double[] acceleration, HeadRelation headRelation, HandType suggestedHand, double? timestamp = null,
            double? poseTimeOffset = null)
        {
            // The input matrix is transposed before extraction. The call passes no sticky flag, so
            // it is treated as real input, and controllerType stays 0.
            var matrix = new Matrix(orientationMatrix);
            matrix.Transpose();

            var orientation =  Quaternion.RotationMatrix(matrix);
            var position = matrix.TranslationVector;

            UpdateControllerData(controllerId, status, orientation.ToArray(), position.ToArray(), buttonState, velocity, acceleration, headRelation, suggestedHand, timestamp, poseTimeOffset);
        }
    }
}
