/*
 * Decides which head poses reach the headset. Samples from the phone's internal tracker, the
 * external API and FreeTrack all enter through SubmitHeadTrackingData. That method filters them by
 * the FreeTrack setting, reprojection support and a working mode, merges each accepted sample into
 * one shared PosePair and broadcasts the pose with offsets applied. The mode switches between
 * internal-only, external full-pose and external position-only as external formats arrive, as sync
 * requests come in, and when a 5-second timer runs out. WaitForLatestRotation lets another thread
 * block until a pose has been stored. Construction also starts a FreeTrack polling client.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using SharpDX;
using NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Requests;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC.Tracking;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.Transmission.IO.Processing.Tracking.Freetrack;

namespace NORRARO.Vridge.Transmission.IO.Processing.Tracking
{
    internal class HeadRouter : IHeadRouter
    {
        /// <summary>
        /// InternalOnly: phone samples drive the pose. ExternalWritesAllData: external samples
        /// drive it and phone samples are dropped. ExternalWritesPositionalData: the external
        /// source supplies position and the phone supplies rotation.
        /// </summary>
        public enum WorkingMode
        {
            InternalOnly,
            ExternalWritesAllData,
            ExternalWritesPositionalData
        }
        
        public WorkingMode Mode { get; private set; }
        public IPosePair LatestPose => currentPose;
        public float[] LatestOffsetPose => currentPose.WithOffsets().ToColumnMajorFlattenArray();
        public float[] LatestAbsolutePose => currentPose.ToColumnMajorFlattenArray();
        /// <summary>
        /// First component of ToEuler on the stored orientation, using identity when none is
        /// stored; Recenter negates it to get the recenter offset.
        /// </summary>
        public float CurrentAbsoluteYaw => VridgeMath.ToEuler(currentPose.Orientation.GetValueOrDefault(Quaternion.Identity)).Item1;

        const long RotationalTimeoutMs = 5000;

        private readonly TrackingRouter trackingRouter;
        private readonly PosePair currentPose;
        /// <summary>
        /// Set after each stored pose. Being auto-reset, each Set releases one
        /// WaitForLatestRotation caller.
        /// </summary>
        private readonly AutoResetEvent newPoseLock = new AutoResetEvent(false);
        
        /// <summary>
        /// Starts at DateTime.MinValue, so the one-second guard in the Notify methods does not
        /// block anything before the first sync request.
        /// </summary>
        private DateTime lastSyncDataRequest;
        private readonly System.Diagnostics.Stopwatch rotationalTimeoutTimer = new System.Diagnostics.Stopwatch();

        public HeadRouter(TrackingRouter trackingRouter)
        {
            this.trackingRouter = trackingRouter;
            var ftClient = new FreeTrackClient();
            ftClient.Start();
            currentPose = new PosePair();
        }
        
        public void SubmitHeadTrackingData(int dataFormat, byte[] data, TrackingSampleSource source)
        {
            // Only external samples change the mode: position-only data selects
            // ExternalWritesPositionalData, rotational and full formats select
            // ExternalWritesAllData, and other formats leave it alone. This runs before the
            // filters below, so a sample dropped later still changes the mode.
            if (source != TrackingSampleSource.Internal)
            {
                switch (dataFormat)
                {
                    case (int) HeadTrackingRequest.Task.PositionalPose16:
                        NotifyPositionDataReceived();
                        break;
                    case (int) HeadTrackingRequest.Task.RotationalLaserMatrix:
                    case (int) HeadTrackingRequest.Task.Positional7DoFQuaternion:
                    case (int) HeadTrackingRequest.Task.Positional7DoFEuler:
                    case (int) HeadTrackingRequest.Task.Full12DofMultipleMatrices:
                        NotifyFullDataReceived();
                        break;
                }
            }
            
            // FreeTrackFull accepts only FreeTrack samples, PhoneOrientationFreeTrackPosition
            // drops APIExternal samples, and PhoneOrientation drops FreeTrack samples; other
            // settings filter nothing here.
            switch (FreeTrackUserSetting)
            {
                case FreeTrackMode.FreeTrackFull when source != TrackingSampleSource.FreeTrack:
                case FreeTrackMode.PhoneOrientationFreeTrackPosition when source == TrackingSampleSource.APIExternal:
                case FreeTrackMode.PhoneOrientation when source == TrackingSampleSource.FreeTrack:
                    return;
            }

            // External samples that carry rotation are rejected while the most recent device
            // supports reprojection; only position-only PositionalPose16 data gets through.
            if (source != TrackingSampleSource.Internal && VridgeSettings.Current.MostRecentDevice != null && VridgeSettings.Current.MostRecentDevice.SupportsReprojection && dataFormat != (int) HeadTrackingRequest.Task.PositionalPose16)
            {
                SharedLogger.Periodic($"Discarding external tracking data because it tries to overwrite rotational data of reprojection-enabled device.", 2000, "API-Reprojection-conflict");
                return;
            }
            
            // pauses external rotational data if enough time has passed since last external positional update
            if (source == TrackingSampleSource.APIExternal)
            {
                rotationalTimeoutTimer.Stop();
                rotationalTimeoutTimer.Reset();
            }

            // Each APIExternal sample restarts the timer above. If a non-API sample finds more
            // than 5000 ms elapsed, the mode falls back to InternalOnly.
            if (Mode == WorkingMode.ExternalWritesAllData)
            {
                if (rotationalTimeoutTimer.IsRunning)
                {
                    if (rotationalTimeoutTimer.ElapsedMilliseconds > RotationalTimeoutMs)
                        Mode = WorkingMode.InternalOnly;
                } else
                {
                    rotationalTimeoutTimer.Start();
                }
            }
            
            // send rotation-only data instead of full pose data if mode says so
            if (Mode == WorkingMode.ExternalWritesPositionalData && source == TrackingSampleSource.Internal && dataFormat == (int) HeadTrackingRequest.Task.Full12DofMultipleMatrices)
                dataFormat = (int) HeadTrackingRequest.Task.RotationalLaserMatrix;

            if (source == TrackingSampleSource.Internal && Mode == WorkingMode.ExternalWritesAllData)
                return;
            
            // Formats outside 0..49 are never stored.
            if (!IsPose(dataFormat))
                return;
            
            // Internal positions are rotated by the current recenter yaw before they are stored.
            currentPose.Update(dataFormat, data, source == TrackingSampleSource.Internal);
            newPoseLock.Set();
            
            // The copy with offsets applied, not the stored pose, goes to controllers, Gamewarp
            // input and the VR connection.
            var poseToSend = currentPose.WithOffsets();
            
            Router.Instance.Tracking.Controllers.SendStickyControllers(poseToSend);
            
            Router.Instance.Gamewarp?.Input?.OnHeadPose(poseToSend);
            Router.Instance.VRCommServer.Send(poseToSend.ToTrackingPacket());
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void NotifySyncRequestReceived()
        {
            // Switches to ExternalWritesAllData and, for the next second, makes the Notify methods
            // below ignore external format changes.
            lastSyncDataRequest = DateTime.Now;
            Mode = WorkingMode.ExternalWritesAllData;
        }
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void NotifyPositionDataReceived()
        {
            // Example: a sync arrives at t = 10.0 s; a position sample at 10.6 s is ignored, while
            // one at 11.2 s switches the mode.
            if (lastSyncDataRequest.AddSeconds(1) > DateTime.Now)
                return;
            Mode = WorkingMode.ExternalWritesPositionalData;
        }
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void NotifyFullDataReceived()
        {
            if (lastSyncDataRequest.AddSeconds(1) > DateTime.Now)
                return;
            Mode = WorkingMode.ExternalWritesAllData;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void ChangeState(byte newStatus)
        {
            // Five bytes: the status in byte 0, then the ChangeState task number as an Int32 in
            // bytes 1 to 4.
            var packetContents = new byte[5];
            packetContents[0] = newStatus;
            Array.Copy(BitConverter.GetBytes((int) HeadTrackingRequest.Task.ChangeState),
                                      0, packetContents, 1, 4);
            Router.Instance.VRCommServer.Send(new Shared.Config.Vridge.Network.Packet(Shared.Config.Vridge.Network.PacketType.HeadOrientation, packetContents));
        }
        
        [MethodImpl(MethodImplOptions.Synchronized)]
        public void DisconnectExternalAPI()
        {
            SharedLogger.Info("Disconnecting external API overrides.");
            Mode = WorkingMode.InternalOnly;
        }
        
        public float[] WaitForLatestRotation(int callerApiVersion)
        {
            // Blocks up to 5 seconds for the next stored pose and returns null on timeout.
            bool receivedNewRotation = newPoseLock.WaitOne(TimeSpan.FromSeconds(5));
            if (!receivedNewRotation)
                return null;

            // Callers on API version 3 and later get the pose with yaw offsets applied; older
            // callers get the raw pose.
            return callerApiVersion >= 3
                       ? LatestOffsetPose
                       : LatestAbsolutePose;
        }

        bool IsPose(int dataFormat) => dataFormat < 50 && dataFormat >= 0;

        public FreeTrackMode FreeTrackUserSetting => VridgeSettings.Current.FreeTrackMode;
    }
}
