/*
 * Routes a VR streaming session between its parts. A single instance, built once by
 * StartStandalone or StartControlled, wires one EnetServer in as encoded video output, tracking
 * source, audio output and mobile link. Beside it sit a pipe server to the VR side, an API server,
 * a window preview, input helpers and plugins. Frames flow from the current capture source through
 * OnFrameCaptured into the video encoder and window output, and encoded frames flow through
 * OnFrameEncoded to the encoded output. Capture sources are swapped under a lock, where each
 * switch disposes the previous source, loads the new one and tells the mobile side whether
 * reprojection and a SteamVR stream apply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Requests;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses;
using NORRARO.Vridge.API.Server;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC.Tracking;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using SteamvrHelper = NORRARO.Vridge.SharedUtils.Settings.Helpers.SteamvrHelper;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Helpers;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Vridge.Transmission.D3D11;
using NORRARO.Vridge.Transmission.Diagnostic;
using NORRARO.Vridge.Transmission.Gamewarp;
using NORRARO.Vridge.Transmission.Injection;
using NORRARO.Vridge.Transmission.Injection.LibDrop;
using NORRARO.Vridge.Transmission.IO.Capture.Sources;
using NORRARO.Vridge.Transmission.IO.Capture.Sources.Desktop;
using NORRARO.Vridge.Transmission.IO.CaptureInput.Sources;
using NORRARO.Vridge.Transmission.IO.Interfaces;
using NORRARO.Vridge.Transmission.IO.Processing.Encoders;
using NORRARO.Vridge.Transmission.IO.Processing.Tracking;
using NORRARO.Vridge.Transmission.IO.VideoOutput.Encoded;
using NORRARO.Vridge.Transmission.IO.VideoOutput.Window;
using NORRARO.Vridge.Transmission.Status;
using NORRARO.Vridge.Transmission.Utils;
using Logger = NORRARO.Vridge.Transmission.Diagnostic.Logger;

namespace NORRARO.Vridge.Transmission.IO
{
    internal class Router : IRouterRPC
    {
        /// <summary>
        /// Copies the currently active devices into a new list, so callers get a snapshot that does
        /// not change as discovery goes on.
        /// </summary>
        public List<PhoneDefinition> ConnectableMobileDevices => DiscoveryStatus.ActiveDevices.ToList();

        /// <summary>
        /// False before the mobile server exists or while it has no connected client.
        /// </summary>
        public bool IsMobileLinkAlive => enetServer != null && enetServer.IsConnected;
        /// <summary>
        /// Streaming needs both a live mobile link and a loaded capture source; either one alone
        /// reports false.
        /// </summary>
        public bool IsStreaming => IsMobileLinkAlive && CaptureSource != null;

        /// <summary>
        /// The same EnetServer object serves as the handler, so there is no separate handler to set
        /// up.
        /// </summary>
        public IMoonlightHandler MoonlightHandler => enetServer;

        /// <summary>
        /// Raised by LoadNewSource with the new source, after its frame handler is attached and
        /// before the mobile side is notified.
        /// </summary>
        public event EventHandler<CaptureSource> CaptureSourceChanged;

        public StartStatus StartLegacyGame(string gamePath)
        {
            // The game path goes to a LibDropInjector with a null second argument, and the status
            // of its start attempt is returned unchanged.
            var lid = new LibDropInjector(gamePath, null);
            return lid.StartWithVridge();
        }

        public void StopStreaming()
        {
            Logger.Info("Stopping current stream");
            // Asks the VR side to stop through the pipe with a one-byte payload; Send drops it
            // silently if no VR client is connected.
            VRCommServer.Send(new Packet(PacketType.StopStream, new byte[1]));

            // Only a desktop capture source is torn down here; a VR source stays loaded.
            if (CaptureSource is DesktopSource)
                DisposeOldCaptureSource();
        }

        /// <summary>Applies the request's resolution and bitrate as a change of the same settings in vridge.cfg is applied.</summary>
        public InteropRepCode SetOutputSettings(OutputSettings settings)
        {
            try
            {
                // The live settings object is changed in place, so every reader of
                // VridgeSettings.Current sees the new values at once.
                var current = VridgeSettings.Current;
                // The request is compared with an OutputSettings built from the current resolution
                // and bitrate; only the flags reported back decide which values are copied over
                // and which names go into the list.
                var differences = settings.GetDifferencesVs(new OutputSettings(current.Resolution.Width, current.Resolution.Height, current.BitrateMbps, null));
                var changedSettings = new List<string>();
                if (differences.HasFlag(OutputSettings.Settings.Resolution))
                {
                    current.Resolution = new Resolution(settings.Width, settings.Height);
                    changedSettings.Add(nameof(VridgeSettings.Resolution));
                }
                if (differences.HasFlag(OutputSettings.Settings.Bitrate))
                {
                    current.BitrateMbps = settings.BitrateMbps;
                    changedSettings.Add(nameof(VridgeSettings.BitrateMbps));
                }
                // Kept in vridge.cfg, so that the next reload of the file keeps the change.
                if (changedSettings.Count > 0)
                    VridgeSettings.Save();
                // Runs even when nothing changed; with an empty list neither the encoder rebuild
                // nor the audio switch in HandleSettingsChange is triggered.
                HandleSettingsChange(this, changedSettings);
                return InteropRepCode.Ok;
            }
            catch (Exception e)
            {
                // Failures from comparing, assigning or saving are logged and turned into a
                // Failure code; values already assigned to the live settings stay changed.
                Logger.Error("Output settings could not be applied: " + e);
                return InteropRepCode.Failure;
            }
        }

        public void RefreshServices()
        {
            Utils.DRM.ReadPremiumData();
        }

        public void StartSteamvr()
        {
            // Runs on the thread pool so the caller returns at once; exceptions are caught and
            // logged inside the task because nothing awaits it.
            Task.Run(() =>
            {
                try
                {
                    SteamvrHelper.ConfigureSteamvr(true);
                }
                catch (Exception e)
                {
                    Logger.Error("Error while starting SteamVR: " + e);
                }
            });
        }

        public bool StartGamewarp()
        {
            // Starting GameWarp means switching to the desktop capture source; false comes back
            // only when the DRM check refuses it.
            if (Utils.DRM.CanUseGamewarp())
            {
                UseDesktopSource();
                return true;
            }
            return false;
        }

        public void PostStringMessage(string msg)
        {
            // Does nothing while the API server has not been created.
            VridgeAPI?.Messenger.PostStringMessage(msg);
        }
        
        IWindowOutput IRouterRPC.WindowOutput => WindowOutput;

        /// <summary>
        /// Throws until InitBasicComponents has assigned the instance.
        /// </summary>
        public static Router Instance => instance ?? throw new InvalidOperationException("Not initialized.");

        /// <summary>
        /// Serializes the source switches in UseVRSource and UseDesktopSource so two switches
        /// cannot interleave their dispose and load steps.
        /// </summary>
        private object captureSourceLock = new object();
        public VridgeAPIServer VridgeAPI { get; private set; }
        public VRCommServer VRCommServer { get; set; }
        public Gamewarp.GamewarpSystem Gamewarp { get; private set; }
        public ITrackingRouter Tracking { get; private set; }
        public CaptureSource CaptureSource { get; private set; }
        public WindowOutput WindowOutput { get; private set; }

        public VideoEncoder FrameEncoder { get; private set; }

        /// <summary>
        /// Reads the services file and, when audio streaming is enabled in the settings, creates
        /// the Opus audio source before marking the mode as standalone.
        /// </summary>
        public static void StartStandalone()
        {
            InitBasicComponents();

            SetPremiumData();
            
            if (VridgeSettings.Current.IsAudioStreamingEnabled)
                instance.UseOpusAudio();

            Mode = WorkingMode.Standalone;
        }

        /// <summary>
        /// Unlike StartStandalone, sets the mode before building components and skips the services
        /// file and the early audio setup.
        /// </summary>
        public static void StartControlled()
        {
            Mode = WorkingMode.Controlled;

            InitBasicComponents();
        }

        /// <summary>
        /// Keeps its default value until one of the two start methods assigns it.
        /// </summary>
        public static WorkingMode Mode;

        /// <summary>
        /// Process that sent the latest VR frame info; set in UseVRSource and used there only for
        /// the log line.
        /// </summary>
        private Process streamedProcess;

        private static Router instance;

        /// <summary>
        /// Where encoded frames go; set by UseEncodedOutput, which InitBasicComponents points at
        /// the EnetServer.
        /// </summary>
        IEncodedOutput encodedOutput;
        /// <summary>
        /// Source feeding the current tracking router, kept so its listeners can be reset when it
        /// is replaced.
        /// </summary>
        ITrackingSource trackingSource;

        
        private Audio.BaseAudioSource audioSource;   
        private AudioOutput.Encoded.IEncodedAudioOutput audioOutput;
        private EnetServer enetServer;
        private XinputHelper xinputHelper;
        private PluginHost pluginHost;

        /// <summary>
        /// Builds the singleton once and wires its components; a second call throws instead of
        /// replacing the running instance.
        /// </summary>
        private static void InitBasicComponents()
        {
            if (instance != null)
                throw new InvalidOperationException("This shouldn't be called twice.");

            instance = new Router();
            // The EnetServer comes first because the next two calls and the client-change handler
            // all use it.
            instance.enetServer = new EnetServer();

            instance.UseEncodedOutput(instance.enetServer);
            instance.UseTrackingSource(instance.enetServer);

            instance.enetServer.ClientChanged += OnMobileClientChanged;
            instance.VRCommServer = new VRCommServer();
            instance.WindowOutput = new WindowOutput();
            // Instance is read here, so the field must already be assigned above or this would
            // throw.
            instance.VridgeAPI = new VridgeAPIServer(new LoggerProxy(),Instance);
            instance.VridgeAPI.Start();
            instance.xinputHelper = new XinputHelper();
            // A controller recenter press and the recenter hotkey both end in the same static
            // Recenter.
            instance.xinputHelper.RecenterPressed += () => Recenter();
            instance.pluginHost = new PluginHost();

            instance.pluginHost.Init();

            HotKeyManager.RegisterListener(VridgeHotkeys.Recenter, Recenter);
            HotKeyManager.RegisterListener(VridgeHotkeys.ToggleCameraPreview, ToggleCamera);

            instance.Gamewarp = new GamewarpSystem();

            // From here on, every Windows session switch runs SessionSwitch below.
            SystemEvents.SessionSwitch += instance.SessionSwitch;
        }

        private void SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            // A session switch drops only a desktop capture; a VR source is kept.
            if (CaptureSource is DesktopSource)
                DisposeOldCaptureSource();
        }

        private static void OnMobileClientChanged(object sender, EventArgs e)
        {
            // When a mobile client changes while nothing is being captured, SteamVR is configured
            // and started if the autostart setting is on.
            if (VridgeSettings.Current.SteamVRAutostart && Instance.CaptureSource == null)
                SteamvrHelper.ConfigureSteamvr(true);
        }

        internal static void Recenter()
        {
            Logger.Info("Recentering.");
            // Uses the tracking router made by the last UseTrackingSource call.
            instance.Tracking.Recenter();
        }

        internal static void ToggleCamera()
        {
            Logger.Info("Toggling camera preview.");
            instance.enetServer.ToggleCameraPreview();
        }

        public void UseVRSource(Packets.old_Payloads.FrameInfo frameInfo)
        {
            lock (captureSourceLock)
            {
                DisposeOldCaptureSource();
                // The encoder is rebuilt only when GPU initialization with the recommended adapter
                // reports success; otherwise the existing encoder, if any, is kept.
                if (GPUContext.Instance.InitializeWithRecommendedAdapter())
                    UseEncoder(true);

                LoadNewSource(new VRSource(frameInfo));

                
                // Audio follows the current setting each time a VR source starts, so a disabled
                // setting stops a running audio source.
                SwitchAudioStreaming(VridgeSettings.Current.IsAudioStreamingEnabled);

                // Looks up the sender by the process id carried in the frame info.
                streamedProcess = Process.GetProcessById(frameInfo.ProcessId);

                SharedLogger.Debug(
                    $"Starting vr source with params {frameInfo.MutexName} - {frameInfo.TexHandle1} / {frameInfo.TexHandle2} from process {streamedProcess?.ProcessName}.");
            }
        }


        public void UseDesktopSource()
        {
            // When DRM refuses, the current capture source is left untouched.
            if (!Utils.DRM.CanUseGamewarp())
            {
                Logger.Info("Skipping gamewarp startup.");
                return;
            }

            lock (captureSourceLock)
            {
                var initSuccessful = false;

                DisposeOldCaptureSource();

                // Allows one attempt per GPU. With two GPUs, the current adapter is tried, and
                // after a SharpDX failure the next adapter gets the second and last try; if both
                // fail, no capture source is loaded. With a count of zero no attempt is made.
                var remainingGPUsToTest = GPUContext.Instance.GPUCount;

                while (!initSuccessful && remainingGPUsToTest-- > 0)
                {
                    try
                    {
                        LoadNewSource(new DesktopSource(0));
                        initSuccessful = true;
                    }
                    catch (SharpDX.SharpDXException e)
                    {
                        Logger.Warn("Aborting desktop capture init: " + e);
                        // Disposes whatever the failed attempt loaded before moving on; if the
                        // constructor itself threw, nothing was loaded and this returns at once.
                        DisposeOldCaptureSource();

                        GPUContext.Instance.InitializeWithNextAdapter();
                    }
                }
            }
        }

        /// <summary>
        /// Always disposes the current encoder first, so UseEncoder(false) just removes it and true
        /// rebuilds from scratch; delay is in milliseconds and blocks the calling thread.
        /// </summary>
        public void UseEncoder(bool shouldUseEncoder, int delay = 0)
        {
            FrameEncoder?.Dispose();
            FrameEncoder = null;

            if (!shouldUseEncoder) return;

            // A forced, blocking collection of all generations runs before the new encoder is
            // built.
            GC.Collect(GC.MaxGeneration, GCCollectionMode.Forced, true);

            if (delay > 0) System.Threading.Thread.Sleep(delay);

            // The VR side is sent the configured frame rate each time an encoder is built; Send
            // drops this if no VR client is connected.
            VRCommServer.SetFramerate(VridgeSettings.Current.FPS);

            FrameEncoder = new VideoEncoder();
            // Encoded frames flow from here through OnFrameEncoded to the encoded output.
            FrameEncoder.FrameEncoded += OnFrameEncoded;
        }

        public void UseTrackingSource(ITrackingSource source)
        {
            // Replaces both source and router: the old source's listeners are reset and the old
            // router is disposed if it is disposable, then a fresh router is subscribed to the new
            // source.
            trackingSource?.ResetTrackingListeners();
            (Tracking as IDisposable)?.Dispose();

            var trackingRouter = new TrackingRouter();
            Tracking = trackingRouter;
            source.TrackingUpdate += trackingRouter.ReceiveFullTrackingPacket;

            trackingSource = source;
        }


        public void UseEncodedOutput(IEncodedOutput output)
        {
            encodedOutput = output;
            // The encoder is looked up when the event fires, so the keyframe request goes to
            // whichever encoder exists then, or nowhere if none does.
            output.ClientChanged += (sender, args) => FrameEncoder?.RequestKeyframe();
        }

        public void HandleNewMobileLink(bool wantsVideoStream)
        {
            // A link that wants video gets an encoder built if none exists, or a keyframe from the
            // running one; a link that does not want video has the encoder removed.
            if (wantsVideoStream)
            {
                if (FrameEncoder == null)
                    UseEncoder(true);
                else
                    FrameEncoder.RequestKeyframe();

                if (CaptureSource is VRSource)
                    enetServer.NotifySteamVrStreamStarting();

                NotifyReprojectionState();
            }
            else
            {
                UseEncoder(false);
            }
        }

        public void NotifyCaptureSourceHasCrashed(CaptureSource crashedSource)
        {
            // Tears down in order: capture source, then audio, then the VR pipe client.
            DisposeOldCaptureSource();
            SwitchAudioStreaming(false);
            VRCommServer.DisconnectCurrentClient();
        }

        public void NotifyReprojectionState()
        {
            // Desktop capture follows the GameWarp reprojection setting, any other source forces
            // reprojection on, and with no source nothing is sent.
            switch (CaptureSource)
            {
                case DesktopSource desktopSource:
                    enetServer.ToggleReprojectionState(VridgeSettings.Current.GamewarpSettings.Reprojection);
                    break;
                case null:
                    break;
                default:
                    enetServer.ToggleReprojectionState(true);
                    break;
            }
        }

        public void SendVrPacket(Packet packet)
        {
            if (VRCommServer != null)
                VRCommServer.Send(packet);
            else
                Logger.Error("VR packet could not be sent. VRCommServer does not exist.");
        }

        private void DisposeOldCaptureSource()
        {
            // Returns before the pause when there is nothing to dispose, so a switch from no
            // source costs no delay.
            if (CaptureSource == null) return;

            // Gives the OpenVR driver some breathing space when switching between sources.
            System.Threading.Thread.Sleep(100);

            CaptureSource?.Dispose();
            CaptureSource = null;
            // The mobile side hears that the stream stopped only when a source was actually
            // disposed.
            enetServer.NotifyStreamActive(false);
        }

        private void LoadNewSource(CaptureSource newSource)
        {
            // The source is published before its frame handler is attached and listeners are told,
            // so CaptureSourceChanged handlers already see it in CaptureSource.
            CaptureSource = newSource;

            CaptureSource.FrameCaptured += OnFrameCaptured;

            CaptureSourceChanged?.Invoke(this, CaptureSource);

            if (newSource is VRSource)
                enetServer.NotifySteamVrStreamStarting();

            NotifyReprojectionState();

            switch (newSource)
            {
                case DesktopSource desktopSource:
                    SharedLogger.Info($"Starting capture: GameWarp @ {desktopSource.Width} x {desktopSource.Height}");
                    break;
                case VRSource vrSource:
                    SharedLogger.Info($"Starting capture: SteamVR @ {vrSource.Width} x {vrSource.Height}");
                    break;
            }
        }

        private void OnFrameCaptured(object sender, SharpDX.Direct3D11.ShaderResourceView srv)
        {
            // A null view counts as a skipped source frame and reaches neither the encoder nor the
            // window.
            if (srv == null)
            {
                Counters.CounterSourceFrameSkips.Hit();
                return;
            }

            Counters.FramesCapturedPerSec.Hit();

            // The same view goes to the encoder queue and the preview window; either may be
            // absent.
            FrameEncoder?.EnqueueProcessing(srv);
            WindowOutput?.OnFrameReady(srv);
        }

        private void OnFrameEncoded(Packets.FrameData frame)
        {
            Counters.FramesEncodedPerSec.Hit();

            encodedOutput?.SubmitFrame(frame);
        }

        public void UseOpusAudio()
        {
            // A second call keeps the existing source and output.
            if (audioSource != null) return;

            this.audioSource = new Audio.OpusSystemAudioSource();
            // The EnetServer doubles as the audio output, so audio goes over the same mobile link
            // as video.
            this.audioOutput = enetServer;
            this.audioSource.AudioDataAvailable += AudioSourceOnAudioDataAvailable;
        }

        public void HandleSettingsChange(object sender, List<string> changedSettings)
        {
            // A changed name listed in the video reinit triggers rebuilds the encoder, but only if
            // one exists; with no encoder nothing is rebuilt here.
            if (changedSettings.Any(VridgeSettingGroups.VideoReinitTriggers.Contains))
            {
                if (FrameEncoder != null)
                {
                    var encType = VridgeSettings.Current.PrefEncoder;
                    var codec = VridgeSettings.Current.Codec;
                    // For NVENC and MFAnyGPU, an interim encoder is first built with software
                    // H.264. The stored choice and codec are then put back, and the next
                    // UseEncoder call disposes the interim encoder and builds the preferred one.
                    if (encType == EncoderType.NVENC || encType == EncoderType.MFAnyGPU)
                    {
                        VridgeSettings.Current.PrefEncoder = EncoderType.MFSoftware;
                        VridgeSettings.Current.Codec = EncoderCodec.H264;
                        UseEncoder(true);
                        VridgeSettings.Current.PrefEncoder = encType;
                        VridgeSettings.Current.Codec = codec;
                    }

                    UseEncoder(true);
                }
            }

            // Matched by name, so the string must equal the setting's property name exactly.
            if (changedSettings.Contains("IsAudioStreamingEnabled"))
                SwitchAudioStreaming(VridgeSettings.Current.IsAudioStreamingEnabled);
        }

        public void UpdateTrialTime(int timeLeftSec)
        {
            // Only the exact 60-second value sends the warning, with 60 / 60 giving an IntParam of
            // 1 minute; any other value above zero sends nothing.
            if (timeLeftSec == 60)
                enetServer.SendMobileNotification(new Packets.Utility.NotificationPacket
                {
                    Notification = Packets.Utility.NotificationType.TrialTimeRemaining,
                    IntParam = timeLeftSec / 60
                });

            // Zero or a negative time sends the trial-ended notice, once for each such update.
            if (timeLeftSec <= 0)
                enetServer.SendMobileNotification(new Packets.Utility.NotificationPacket
                {
                    Notification = Packets.Utility.NotificationType.TrialEnded
                });
        }

        private void AudioSourceOnAudioDataAvailable(Packets.AudioData data)
        {
            // Runs on whatever thread the audio source raises its event on; the output is set
            // together with the source in UseOpusAudio.
            audioOutput.SubmitAudioData(data);
            Counters.AudioFramesCaptured.Hit();
        }
        
        private void SwitchAudioStreaming(bool val)
        {
            // Moonlight mode keeps audio off even when streaming is requested; switching off only
            // stops a source that exists.
            if (val && !VridgeSettings.Current.MoonlightMode)
            {
                if (audioSource == null)
                    UseOpusAudio();
                audioSource.Start();
            }
            else
            {
                audioSource?.Stop();
            }
        }
        
        
        private static void SetPremiumData()
        {
            var dirName = "Config";
            var fileName = "service.bin";
            // The path is relative, so it resolves against the process's current working
            // directory.
            var path = dirName + "/" + fileName;

            // A missing file leaves the services data untouched; otherwise the raw bytes are
            // passed on as read.
            if (File.Exists(path))
            {
                var text = File.ReadAllBytes(path);
                ExternalStatusTracker.SetServicesData(text);
            }
        }
    }
}
