/*
 * Links the API services with the router. Each of the four bridge classes here reaches the router
 * or the loaded services through the static VridgeAPIServer.Instance, so a server must exist
 * before they are used. ControllerBridge sends controller state as packets. HeadTrackingBridge
 * filters head samples from the phone, the external API and a FreeTrack polling thread by the
 * configured FreeTrack mode. It keeps the latest pose for waiting callers, tracks whether the
 * external side currently writes data, and sends head-orientation packets whose last four bytes
 * carry a format code.
 */
namespace NORRARO.Vridge.API.Server.VridgeInterop
{
  using System;
  using Utils;
  using Client.Messages.OpenVR;
  using Services.Interfaces.RPC;
  using Shared.Config.Vridge.Network;
  using SharpDX;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.Runtime.CompilerServices;
  using System.Threading;
  using NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Responses;
  using NORRARO.Vridge.SharedUtils.Settings;
  using NORRARO.Vridge.SharedUtils.Settings.Enums;

  public class VridgeBridge
  {
    public IRouterRPC Router;

    public HeadTrackingBridge HeadTracking { get; private set; }
    public ControllerBridge Controller { get; private set; }
    public WindowOutputBridge WindowOutput { get; private set; }
    public BroadcastBridge Broadcasts { get; private set; }
    public DofRemapper DofRemapper { get; private set; }

    public VridgeBridge(IRouterRPC router)
    {
      Router                        = router;
      Controller                    = new ControllerBridge();
      Broadcasts                    = new BroadcastBridge();
      WindowOutput                  = new WindowOutputBridge();
      DofRemapper                   = new DofRemapper(HeadTracking);
    }
  }

  public class BroadcastBridge
  {
    public BroadcastBridge()
    {}

    /// <summary>
    /// Does nothing when no broadcast service is loaded.
    /// </summary>
    public void SendHapticPulse(int controllerId, uint lengthUs, uint timestamp) {
      VridgeAPIServer.Instance.BroadcastService?.HapticBroadcast(controllerId, lengthUs, timestamp);
    }
  }

  public class WindowOutputBridge
  {
    public WindowOutputBridge()
    {}

    /// <summary>
    /// Both calls return null when the router has no window output.
    /// </summary>
    public WindowOutputResponse RequestNewFrame(IntPtr handle)
    {
      return VridgeAPIServer.Instance.Vridge.Router.WindowOutput?.RequestNewFrame(handle);
    }

    public WindowOutputResponse GetTextureSpecs()
    {
      return VridgeAPIServer.Instance.Vridge.Router.WindowOutput?.TextureSpecs;
    }
  }

  public class ControllerBridge
  {
    /// <summary>
    /// Resolved on each use, so it follows the most recently constructed server.
    /// </summary>
    private Action<Packet> broadcast => VridgeAPIServer.Instance.Vridge.Router.SendVrPacket;

    private readonly Queue<Tuple<DateTime, uint>> pulses = new Queue<Tuple<DateTime, uint>>();
    private readonly Dictionary<int, double> controllerTimestamps = new Dictionary<int, double>();

    public ControllerBridge()
    {
    }

    /// <summary>
    /// With a timestamp, a sample within 1e-5 of the same controller's previous timestamp is
    /// dropped, while the first timestamp per controller is stored and sent. Without a timestamp,
    /// every call is sent.
    /// </summary>
    public void UpdateControllerData(int controllerId, int status, float[] orientationMatrix, VRControllerState_t buttonState, double[] velocity, double[] acceleration, double? timestamp = null) {

      if (timestamp != null) {
        if (controllerTimestamps.ContainsKey(controllerId))  {
          var prevTimestamp = controllerTimestamps[controllerId];
          controllerTimestamps[controllerId] = timestamp.Value;
          if (Math.Abs(prevTimestamp - timestamp.Value) < 0.00001)
            return;
        } else {
          controllerTimestamps.Add(controllerId, timestamp.Value);
        }
      }

      // After the transpose, input elements 3, 7 and 11 sit in the translation row and are read as
      // the position.
      var matrix = new Matrix(orientationMatrix);
      matrix.Transpose();
      var position = matrix.TranslationVector;

      if (timestamp != null) {
        var kineticData = KineticExtrapolator.Extrapolate(controllerId, position, timestamp.Value, velocity);
        // A caller-supplied velocity wins; the extrapolated one is used only when velocity is
        // null.
        velocity = velocity ?? kineticData.Velocity;
      }

      var packetData = new OpenVR.VRController() {
        ControllerId = controllerId,
        Status = status,
        ButtonState = buttonState,
        OrientationMatrix = orientationMatrix,
        Acceleration = acceleration,
        Velocity = velocity,
      };

      try {
        broadcast(new Packet(PacketType.ControllerData, Helpers.StructToByteArray(packetData)));
      }
      catch (InvalidOperationException) {
        // The sample is dropped and the caller blocks for 100 ms.
        Thread.Sleep(100);
      }
    }

    public void SubmitHapticPulse(uint lengthUs) {
      // Trims to 10 before adding, so the queue peaks at 11: at 11 one pulse is dequeued, then the
      // new one makes 11 again.
      while (pulses.Count > 10)
        pulses.Dequeue();
      pulses.Enqueue(new Tuple<DateTime, uint>(DateTime.Now, lengthUs));
    }
  }




  public class HeadTrackingBridge
  {
    private const long RotationalTimeoutMs = 5000;

    public enum WorkingMode
    {
      InternalOnly,
      ExternalWritesAllData,
      ExternalWritesPositionalData
    };

    /// <summary>
    /// Starts at DateTime.MinValue, so before any sync request the notifications always switch the
    /// mode.
    /// </summary>
    private DateTime lastSyncDataRequest;
    public FreeTrackMode FreeTrackMode { get { return VridgeSettings.Current.FreeTrackMode; } }
    public float[] LatestPoseMatrix { get; private set; }
    public float[] LatestPhonePoseMatrix { get; private set; }
    public Matrix? OffsetMatrix { get; private set; }
    public WorkingMode Mode { get; private set; }

    /// <summary>
    /// Auto-reset: each Set releases one waiter, and a Set with no waiter stays signalled until the
    /// next wait.
    /// </summary>
    private readonly AutoResetEvent modifiableDataReady = new AutoResetEvent(false);
    private readonly Stopwatch rotationalTimeoutTimer = new Stopwatch();

    public HeadTrackingBridge()
    {
      var freeTrackThread = new Thread(FreetrackTracking);
      freeTrackThread.Start();

      LatestPoseMatrix = Matrix.Identity.ToArray();
      LatestPhonePoseMatrix = Matrix.Identity.ToArray();
    }

    /// <summary>
    /// Returns null after 5 s with no new pose. Callers at API version 3 or higher get the pose
    /// from any accepted source; older callers get only the internal phone pose.
    /// </summary>
    public float[] WaitForLatestRotation(int callerApiVersion) {
      var wait = modifiableDataReady.WaitOne(TimeSpan.FromSeconds(5));
      if (!wait)
        return null;

      return callerApiVersion >= 3 ? LatestPoseMatrix : LatestPhonePoseMatrix;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void UpdateTrackingData(int dataFormat, byte[] data, TrackingSampleSource source) {

      // Full FreeTrack mode accepts only FreeTrack samples, phone orientation with FreeTrack
      // position drops external samples, and phone orientation drops FreeTrack samples.
      if (FreeTrackMode == FreeTrackMode.FreeTrackFull) {
        if (source != TrackingSampleSource.FreeTrack)
          return;
      } else if (FreeTrackMode == FreeTrackMode.PhoneOrientationFreeTrackPosition) {
        if (source == TrackingSampleSource.APIExternal)
          return;
      } else if (FreeTrackMode == FreeTrackMode.PhoneOrientation) {
        if (source == TrackingSampleSource.FreeTrack)
          return;
      }

      // So external API samples pass only in PhoneOrientation mode.
      if (FreeTrackMode != FreeTrackMode.PhoneOrientation && source == TrackingSampleSource.APIExternal)
        return;

      // The format is appended as a 4-byte int: a 64-byte matrix of 16 floats becomes 68 bytes,
      // the length tested below.
      var packetData = new byte[data.Length + 4];
      Array.Copy(data, packetData, data.Length);
      Array.Copy(BitConverter.GetBytes(dataFormat), 0, packetData, data.Length, 4);
      var packet = new Packet(PacketType.HeadOrientation, packetData);

      // These formats are unpacked as a pose from the first 64 bytes, so data must be at least
      // that long; other formats, such as FreeTrack's 3 and 5, leave the stored poses alone.
      if (dataFormat == 6 || dataFormat == 0) {
        LatestPoseMatrix = UnpackPacketToPoseMatrix(packet);
        if (source == TrackingSampleSource.Internal)
          LatestPhonePoseMatrix = UnpackPacketToPoseMatrix(packet);
        modifiableDataReady.Set();
      }

      if (source == TrackingSampleSource.APIExternal) {
        rotationalTimeoutTimer.Stop();
        rotationalTimeoutTimer.Reset();
      }

      // The timer is checked only when a sample arrives. Each external sample resets it, and the
      // same call restarts it. If more than 5000 ms pass with no external sample, control returns
      // to InternalOnly.
      if (Mode == WorkingMode.ExternalWritesAllData) {
        if (rotationalTimeoutTimer.IsRunning && rotationalTimeoutTimer.ElapsedMilliseconds > RotationalTimeoutMs) {
          Mode = WorkingMode.InternalOnly;
        } else if (!rotationalTimeoutTimer.IsRunning) {
          rotationalTimeoutTimer.Start();
        }
      }

      // While the external side writes everything, internal samples only update the stored poses.
      if (source == TrackingSampleSource.Internal && Mode == WorkingMode.ExternalWritesAllData)
        return;

      // Phone headtracking
      if (source == TrackingSampleSource.Internal && packet.Data.Length == 68) {
        ApplyOffsetIfNeeded(packet);
        VridgeAPIServer.Instance.Vridge.Router.Tracking.Head.SubmitHeadTrackingData(dataFormat, data, source);
      } else {
        VridgeAPIServer.Instance.Vridge.Router.SendVrPacket(packet);
      }
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void NotifyPositionDataReceived() {
      // Ignored for one second after a sync request, so the mode set by the sync holds at least
      // that long: after a sync at 10.0 s, a call at 10.5 s does nothing and one at 11.2 s
      // applies.
      if (lastSyncDataRequest.AddSeconds(1) > DateTime.Now)
        return;

      Mode = WorkingMode.ExternalWritesPositionalData;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void NotifyFullDataReceived() {
      if (lastSyncDataRequest.AddSeconds(1) > DateTime.Now)
        return;

      Mode = WorkingMode.ExternalWritesAllData;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void NotifySyncRequestReceived() {
      lastSyncDataRequest = DateTime.Now;
      Mode = WorkingMode.ExternalWritesAllData;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void Recenter() {
      var data = new byte[4];
      // The payload is just the format code 50 with no data in front.
      Array.Copy(BitConverter.GetBytes(50), 0, data, 0, 4);
      VridgeAPIServer.Instance.Vridge.Router.SendVrPacket(new Packet(PacketType.HeadOrientation, data));
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void ChangeState(byte newStatus) {
      var data = new byte[5];
      data[0] = newStatus;
      // One status byte followed by format code 254 in the last four bytes.
      Array.Copy(BitConverter.GetBytes(254), 0, data, 1, 4);
      VridgeAPIServer.Instance.Vridge.Router.SendVrPacket(new Packet(PacketType.HeadOrientation, data));
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void NotifyAsyncOffsetApplied(byte[] offsetVector) {
      // Fewer than 12 bytes clears the offset; otherwise the three floats are read as pitch, yaw
      // and roll in radians.
      if (offsetVector == null || offsetVector.Length < 3 * sizeof(float)) {
        OffsetMatrix = null;
        return;
      }
      float[] floatArr = new float[3];
      Buffer.BlockCopy(offsetVector, 0, floatArr, 0, 3 * sizeof(float));
      OffsetMatrix = Matrix.RotationYawPitchRoll(floatArr[1], floatArr[0], floatArr[2]);
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void ResetAsyncOffset() {
      OffsetMatrix = null;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public void DisconnectExternalAPI() {
      Mode = WorkingMode.InternalOnly;
    }

    private float[] UnpackPacketToPoseMatrix(Packet packetData)
    {
      var pose = new float[16];
      Buffer.BlockCopy(packetData.Data, 0, pose, 0, 16 * 4);
      return pose;
    }

    private void ApplyOffsetIfNeeded(Packet packet) {
      if (OffsetMatrix == null)
        return;
      var pose = UnpackPacketToPoseMatrix(packet);
      // The pose is loaded transposed, multiplied on the right by the offset, transposed back, and
      // written over the first 64 bytes, which keeps the format suffix.
      var newOrientation = Matrix.Multiply(new Matrix(
          pose[0], pose[4], pose[8], pose[12],
          pose[1], pose[5], pose[9], pose[13],
          pose[2], pose[6], pose[10], pose[14],
          pose[3], pose[7], pose[11], pose[15]), OffsetMatrix.Value);

      newOrientation.Transpose();
      Buffer.BlockCopy(newOrientation.ToArray(), 0, packet.Data, 0, 16 * 4);
    }

    private void FreetrackTracking()
    {
      var freeTrackClient = new FreeTrackClient();
      TFreeTrackData data = new TFreeTrackData();
      Packet ptrData = new Packet();
      ptrData.Type = PacketType.HeadOrientation;

      // Until the block exists, it retries every 5 s. Once the mapping is open, a sample goes out
      // about every 5 ms, even an unchanged one, because FTGetData keeps the previous data.
      while (true) {
        if (freeTrackClient.IsInitialized) {
          bool res = freeTrackClient.FTGetData(ref data);
          if (res) {
            var head = FreeTrackClient.GetByte(data, FreeTrackMode == FreeTrackMode.FreeTrackFull);
            // Format 3 carries the 24-byte sample with orientation; format 5 carries 12 bytes of
            // position.
            var datatype = FreeTrackMode == FreeTrackMode.FreeTrackFull ? 3 : 5;
            UpdateTrackingData(datatype, head, TrackingSampleSource.FreeTrack);

            Thread.Sleep(5);
          }
        } else {
          if (!freeTrackClient.FTCreateMapping()) {
            Thread.Sleep(5000);
            continue;
          }
        }
      }
    }
  }
}
