/*
 * Entry point for tracking data from the phone. It owns the head and controller routers, both
 * built with a back-reference to this object, and keeps the two yaw offsets they read.
 * ReceiveFullTrackingPacket turns each incoming packet into either a recenter, or a head
 * submission followed by controller updates. Each controller's quality, pose age and DoF are
 * chosen from settings and from its name. Recenter, SetYawApiOffset and ResetYawApiOffset change
 * the offsets under a lock on this instance, and MoveToHeadSpace applies their inverse to a
 * caller's matrix.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SharpDX;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Vridge.API.Client.Messages.v3.Controller;
using NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Requests;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC.Tracking;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.Transmission.Packets;
using NORRARO.Vridge.Transmission.Utils;

namespace NORRARO.Vridge.Transmission.IO.Processing.Tracking
{
    internal class TrackingRouter : ITrackingRouter, IDisposable
    {
        public IHeadRouter Head { get; }
        public IControllerRouter Controllers { get; }

        /// <summary>
        /// Yaw offsets in radians, since they feed SharpDX RotationYawPitchRoll; PosePair and
        /// HeadRouter read them through these properties.
        /// </summary>
        public float RecenterYawOffset => recenterYawOffset;
        public float ApiYawOffset => apiYawOffset;
        
        private float recenterYawOffset;
        private float apiYawOffset;
        
        public TrackingRouter()
        {
            // Building the HeadRouter also starts its FreeTrack polling thread.
            Head = new HeadRouter(this);
            Controllers = new ControllerRouter(this);
        }
        
        public void ReceiveFullTrackingPacket(object sender, TrackingData trackingData)
        {
            // A recenter packet is not also submitted as a pose.
            if (trackingData.IsRecenterPacket)
            {
                Recenter();
                return;
            }
            
            // Stays zero-filled when the packet has no head pose; otherwise its first 64 bytes, a
            // 4x4 matrix, are copied in.
            byte[] headTrackingBuffer = new byte[64];
            // Full pose when positional data is enabled, otherwise rotation only; HeadRouter may
            // still change the format or drop the sample.
            int headTrackingDof = trackingData.ShouldUsePositionalData ? (int)HeadTrackingRequest.Task.Full12DofMultipleMatrices : (int)HeadTrackingRequest.Task.RotationalLaserMatrix;

            if (trackingData.HeadPose != null)
            {
                Buffer.BlockCopy(trackingData.HeadPose, 0, headTrackingBuffer, 0, 64);
            }

            Head.SubmitHeadTrackingData(headTrackingDof, headTrackingBuffer, TrackingSampleSource.Internal);


            // A null or empty controller list ends processing here.
            if (!(trackingData.Controllers?.Count > 0))
                return;

            // Removes from the packet's own list every controller whose orientation is missing, is
            // not four numbers, or contains NaN; if none remain, nothing is sent.
            trackingData.Controllers.RemoveAll(controller =>
                controller.Orientation == null || controller.Orientation.Length != 4 || controller.Orientation.Any(number => double.IsNaN(number)));

            if (trackingData.Controllers.Count == 0)
                return;

            for(int i=0; i< trackingData.Controllers.Count; i++)
            {
                VRController controller = trackingData.Controllers[i];

                // Case-sensitive match, unlike the lowercase checks below. The trigger axis is
                // scaled and clamped to 0..1; for example 0.6 with multiplier 2 gives 1.2, which
                // is stored as 1.0.
                if (controller.Name != null && controller.Name.Contains("finch_shift"))
                {
                    if (!VridgeSettings.Current.FinchSettings.UseVelocity)
                        controller.Timestamp = 0;
                    controller.ButtonState.rAxis1.x *= VridgeSettings.Current.FinchSettings.TriggerAnalogMultiplier;
                    if (controller.ButtonState.rAxis1.x > 1.0)
                        controller.ButtonState.rAxis1.x = 1.0f;
                    if (controller.ButtonState.rAxis1.x < 0)
                        controller.ButtonState.rAxis1.x = 0.0f;
                }
                

                // Defaults are quality from the NOLO setting, no pose age and three-DoF; the name
                // checks below override them.
                TrackedPoseQuality poseQuality = VridgeSettings.Current.RemoteSettings.NoloSettings.IsEnabled ? TrackedPoseQuality.HighQuality : TrackedPoseQuality.DoNotUse;
                double? poseAgeSec = null;
                int poseDofSpace = (int) DevicePoseType.ThreeDoF;
                
                if (controller.Name != null) {
                    var name = controller.Name.ToLower();
                    // Finch controllers take their quality from the Finch setting, and shift
                    // variants also get a pose age. Oculus 6DoF names switch to six-DoF with the
                    // Quest pose age.
                    if (name.Contains("finch"))
                    {
                        poseQuality = VridgeSettings.Current.FinchSettings.IsEnabled ? TrackedPoseQuality.HighQuality : TrackedPoseQuality.DoNotUse;
                        if (name.Contains("shift"))
                            poseAgeSec = VridgeSettings.Current.FinchSettings.PoseAgeSec;
                    }
                    if (name.Contains("oculus") && name.Contains("6dof"))
                    {
                        poseDofSpace = (int) DevicePoseType.SixDoF;
                        poseAgeSec = VridgeSettings.Current.ControllerPoseAgeQuest;
                    }
                }
                
                

                try
                {
                    Controllers.UpdateControllerData(controller.ControllerId, (int) poseQuality, controller.Orientation, controller.Position,
                        controller.ButtonState, null, null,
                        controller.HeadRelation, controller.SuggestedHand, controller.Timestamp,
                        poseTimeOffset: poseAgeSec, controllerType: poseDofSpace);
                }
                catch (Exception e)
                {
                    // Records the exception with the controller's orientation and position
                    // attached, flushes and rethrows, so one failing controller stops the rest of
                    // the list.
                    var extraParams = new Dictionary<string, string>();
                    if (controller.Orientation != null) {
                        extraParams.Add("ControllerOrientation", string.Join(", ", controller.Orientation));
                    }
                    if (controller.Position != null) {
                        extraParams.Add("ControllerPosition", string.Join(", ", controller.Position));
                    }
                    DiagnosticHelper.Insights.TrackException(e, ProblemSeverity.Warning, extraParams);
                    DiagnosticHelper.Insights.Flush();
                    throw;
                }
            }
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Recenter()
        {
            // Example: a current yaw of 0.3 rad gives a recenter offset of -0.3, and the API
            // offset is cleared as well.
            recenterYawOffset = -Head.CurrentAbsoluteYaw;
            ResetYawApiOffset();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void SetYawApiOffset(byte[] offsetVector)
        {
            // Null or empty input keeps the current offset.
            if (offsetVector == null || offsetVector.Length == 0)
                return;
            
            float calculatedApiOffset = 0;
            // Twelve bytes: the second float (bytes 4 to 7) is used. Four bytes: that single float
            // is used. Any other length, such as 8 bytes, sets the offset to 0.
            if (offsetVector.Length == sizeof(float) * 3)
            {
                calculatedApiOffset = BitConverter.ToSingle(offsetVector, 4);
            }
            if (offsetVector.Length == sizeof(float))
            {
                calculatedApiOffset = BitConverter.ToSingle(offsetVector, 0);
            }

            apiYawOffset = calculatedApiOffset;
        }
        
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void ResetYawApiOffset()
        {
            apiYawOffset = 0;
        }

        /// <summary>
        /// Rewrites a 16-float column-major matrix in place with both yaw offsets removed. It
        /// decodes the matrix through PosePair, rotates orientation and position by minus the sum
        /// of the offsets, then flattens back into the same layout.
        /// </summary>
        public void MoveToHeadSpace(float[] pose)
        {
            byte[] poseBuf = new byte[64];
            Buffer.BlockCopy(pose, 0, poseBuf, 0, 64);
            var position = new PosePair((int) HeadTrackingRequest.Task.Full12DofMultipleMatrices, poseBuf);
            position.Orientation = Quaternion.RotationYawPitchRoll(-RecenterYawOffset - ApiYawOffset, 0f, 0f) * position.Orientation;
            position.Position = Math3D.QuatMulVector(Quaternion.RotationYawPitchRoll(0 - Router.Instance.Tracking.ApiYawOffset - Router.Instance.Tracking.RecenterYawOffset, 0f, 0f), position.Position.GetValueOrDefault(Vector3.Zero));
            Array.Copy(position.ToColumnMajorFlattenArray(), pose, 16);
        }

        public void Dispose()
        {
            
        }
    }
}
