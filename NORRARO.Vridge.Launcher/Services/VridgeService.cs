/*
 * The launcher's one handle on the streaming server (013). The first use starts the server beside
 * the launcher with "controlled", so that it ends with the launcher, unless one already answers.
 * A background loop asks the server's interop endpoint (005) for its status twice a second, keeps
 * the answer as LastStatus and raises Connected, Disconnected, StreamStarted and StreamEnded on its
 * changes, on the synchronization context of the thread that made the service (the UI thread in
 * the launcher), or directly where that thread has none. A request whose reply does not come in
 * time is logged and answered as a failure. The server connects to the phone that its settings
 * name, so choosing a phone and letting it go are written into Config/vridge.cfg, which the server
 * reads again when it changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses;
using NORRARO.Vridge.API.ClientInternal.Proxy;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;

namespace NORRARO.Vridge.Launcher.Services
{
    /// <summary>Ordered: from Connected on a phone is linked; Disconnecting lasts until the server lets it go.</summary>
    public enum ConnectionStatus
    {
        Unreachable,
        Alive,
        Connected,
        Streaming,
        Disconnecting
    }

    public class VridgeService
    {
        private const string ServerExe = "NORRARO.Vridge.Transmission.exe";
        private const int StatusCheckIntervalMs = 500;
        private const int RecentDisconnectSeconds = 10;

        private static readonly Lazy<VridgeService> instance = new Lazy<VridgeService>(() => new VridgeService());
        public static VridgeService Instance => instance.Value;

        private readonly InteropProxy interop = new APIClientInternal().InteropProxy;
        private readonly DeviceFilter deviceFilter = new DeviceFilter();
        private readonly SynchronizationContext context = SynchronizationContext.Current;
        private DateTime statusChecksSuspendedUntil;
        private DateTime recentlyDisconnectedUntil;
        private bool streamEndRequested;

        public event EventHandler Connected;
        public event EventHandler Disconnected;
        public event EventHandler StreamStarted;
        public event EventHandler StreamEnded;

        public ConnectionStatus LastStatus { get; private set; }
        public bool RecentlyDisconnect => DateTime.UtcNow < recentlyDisconnectedUntil;
        public MessagingClient Messenger { get; } = new MessagingClient();

        private VridgeService()
        {
            if (!interop.IsOnline)
            {
                var server = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ServerExe);
                Logger.Info("Starting " + server);
                Process.Start(new ProcessStartInfo(server, "controlled") { UseShellExecute = false });
            }
            new Thread(CheckStatusInfinitely) { IsBackground = true, Name = "Vridge status" }.Start();
        }

        private void CheckStatusInfinitely()
        {
            while (true)
            {
                Thread.Sleep(StatusCheckIntervalMs);
                if (DateTime.UtcNow >= statusChecksSuspendedUntil)
                    UpdateStatus(ToStatus(interop.CheckStatus()));
            }
        }

        private static ConnectionStatus ToStatus(InteropRepCode code)
        {
            switch (code)
            {
                case InteropRepCode.StatusStreaming: return ConnectionStatus.Streaming;
                case InteropRepCode.StatusMobileConnected: return ConnectionStatus.Connected;
                case InteropRepCode.StatusAlive: return ConnectionStatus.Alive;
                default: return ConnectionStatus.Unreachable;
            }
        }

        private void UpdateStatus(ConnectionStatus status)
        {
            var last = LastStatus;
            // A phone being let go still counts as linked until the server no longer holds it.
            if (last == ConnectionStatus.Disconnecting && status >= ConnectionStatus.Connected) return;
            LastStatus = status;

            if (status != ConnectionStatus.Streaming && (last == ConnectionStatus.Streaming || streamEndRequested))
            {
                streamEndRequested = false;
                Raise(StreamEnded);
            }
            if (last < ConnectionStatus.Connected && status >= ConnectionStatus.Connected)
                Raise(Connected);
            if (last >= ConnectionStatus.Connected && status < ConnectionStatus.Connected)
                Raise(Disconnected);
            if (last != ConnectionStatus.Streaming && status == ConnectionStatus.Streaming)
                Raise(StreamStarted);
        }

        private void Raise(EventHandler handler)
        {
            if (handler == null) return;
            if (context == null) handler(this, EventArgs.Empty);
            else context.Post(_ => handler(this, EventArgs.Empty), null);
        }

        /// <summary>Holds the status back while the server switches (Moonlight), so no passing change is reported.</summary>
        public void SuspendStatusChecks(int ms)
        {
            statusChecksSuspendedUntil = DateTime.UtcNow.AddMilliseconds(ms);
        }

        /// <summary>A phone that the server has seen, of this connection type, not ignored and not the one already chosen; null if none.</summary>
        public PhoneDefinition GetNextConnectableDevice(ConnectionType type)
        {
            try
            {
                interop.GetConnectableDevices()?.ForEach(deviceFilter.AddSeenDevice);
            }
            catch (TimeoutException)
            {
                return null;
            }
            return deviceFilter.GetNextDeviceToConnectTo(type);
        }

        public void IgnorePhone(PhoneDefinition phone, int seconds = 10)
        {
            deviceFilter.IgnorePhone(phone, seconds);
        }

        public void SetConnection(PhoneDefinition phone)
        {
            Logger.Info($"Connecting to {phone.DisplayName} ({phone.Ip})");
            VridgeSettings.Current.MobileDeviceIp = phone.Ip;
            VridgeSettings.Current.MobileDeviceName = phone.DisplayName;
            VridgeSettings.Current.MobileDeviceAcceptedProtocolVersion = phone.ProtocolVersion;
            VridgeSettings.Save();
        }

        /// <summary>Clears the chosen phone, which the server then drops; a user's disconnect keeps the phone from being offered again at once.</summary>
        public void Disconnect(bool byUser)
        {
            if (byUser)
                recentlyDisconnectedUntil = DateTime.UtcNow.AddSeconds(RecentDisconnectSeconds);
            streamEndRequested |= LastStatus == ConnectionStatus.Streaming;
            if (LastStatus >= ConnectionStatus.Connected)
                LastStatus = ConnectionStatus.Disconnecting;
            VridgeSettings.Current.MobileDeviceIp = null;
            VridgeSettings.Save();
        }

        private static T Ask<T>(string request, Func<T> ask, T failure)
        {
            try
            {
                return ask();
            }
            catch (TimeoutException)
            {
                Logger.Error(request + ": the streaming server did not answer in time.");
                return failure;
            }
        }

        public bool StartSteamvr() => Ask(nameof(StartSteamvr), interop.StartSteamvr, false);

        public StartStatus StartLegacyGame(string path) => Ask(nameof(StartLegacyGame), () => interop.StartLegacyGame(path), StartStatus.UndefinedError);

        public bool StartGamewarp() => Ask(nameof(StartGamewarp), interop.StartGamewarp, false);

        public bool SetMoonlight(bool isActive) => Ask(nameof(SetMoonlight), () => interop.SetMoonlight(isActive), false);

        /// <summary>StreamEnded follows once the server reports no stream, also when none had started.</summary>
        public void StopStreaming()
        {
            streamEndRequested = true;
            Ask(nameof(StopStreaming), interop.StopStreaming, false);
        }
    }
}
