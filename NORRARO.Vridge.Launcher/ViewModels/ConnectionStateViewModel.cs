/*
 * Ties the launcher's main screen to the streaming service: it mirrors the service's connect,
 * disconnect and stream events into a shared connection state and offers commands that start
 * SteamVR, GameWarp or a chosen executable, or stop the stream. The connection state lives in
 * ApplicationStates, and every change raises the dependent properties the view binds to. A
 * background loop polls once a second for connectable phones and, on the UI thread, asks the user
 * to accept each one. Input integrations are built once, started when a stream starts and stopped
 * when it ends, and the session timer is started, stopped or suspended along the same path.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses;
using NORRARO.Vridge.Launcher.Enums;
using NORRARO.Vridge.Launcher.Global;
using NORRARO.Vridge.Launcher.Model;
using NORRARO.Vridge.Launcher.Services;
using NORRARO.Vridge.Launcher.Services.Account;
using NORRARO.Vridge.Launcher.Utilities;
using NORRARO.Vridge.Launcher.ViewModels.Integrations;
using NORRARO.Vridge.Launcher.ViewModels.Integrations.Nolo;
using NORRARO.Vridge.Launcher.Views.Modal.LiveSettingsViews.Integrations;
using NORRARO.Vridge.Launcher.Views.Modal.StaticSettingsViews.Integrations;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using NORRARO.Vridge.SharedUtils.Settings;
using SteamvrHelper = NORRARO.Vridge.SharedUtils.Settings.Helpers.SteamvrHelper;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Helpers;
using WPFLocalizeExtension.Engine;

namespace NORRARO.Vridge.Launcher.ViewModels
{
    public partial class ConnectionStateViewModel : ViewModelBase
    {
        #region Private parameters

        private bool isBusy;
        private string isBusyLabel;
        private bool isPlayingWithGameWarp;
        private ConnectionType selectedConnectionType;

        private IntegrationViewModel mouseKeyboardIntegration;
        private IntegrationViewModel xboxControllerIntegration;
        private IntegrationViewModel gameWarpIntegration;

        private MouseKeyboardConfigViewModel mouseKeyboardConfig;
        private XboxControllerConfigViewModel xboxControllerConfig;

        #endregion

        #region DEBUG

        private void InitDebug()
        {
        }

        #endregion

        #region Constructors

        public bool IsPlayingWithGameWarp
        {
            get => isPlayingWithGameWarp;
            set
            {
                isPlayingWithGameWarp = value;
                RaisePropertyChanged("IsPlayingWithGameWarp");
            }
        }

        public IntegrationViewModel MoonlightIntegration { get; set; }
        public PhonePopupViewModel PhonePopupViewModel { get; set; }

        /// <summary>
        /// Refreshes the timer, subscribes to service events, then checks LastStatus so that a
        /// connection made before the handlers were attached still closes the popups and shows
        /// Connected.
        /// </summary>
        public ConnectionStateViewModel()
        {
            SessionTimer = new SessionTimerViewModel();
            PhonePopupViewModel = new PhonePopupViewModel();
            ShowEnterIPDialogCommand = new RelayCommand(ShowEnterIPDialog);
            PlayWithOldSDKCommand = new RelayCommand(OpenExeFile);
            StopSteamVRCommand = new RelayCommand(StopStreaming);
            StartSteamVRCommand = new RelayCommand(StartSteamVR);
            StartGamewarpCommand = new RelayCommand(StartGamewarp);
            DisconnectCommand = new RelayCommand(Disconnect);

            // Must run before any stream event, because the start and stop handlers walk
            // IntegrationsList.
            LoadIntegrations();
            // Runs for the lifetime of the app because CancellationToken.None is never cancelled.
            _ = Task.Run(() => SeekConnectionIfNeedInfinitely(CancellationToken.None));

            VridgeService.Instance.Connected += (s, e) =>
            {
                ConnectionState = ConnectionState.Connected;
                PhonePopupViewModel.ForceClosePopups();
            };
            VridgeService.Instance.Disconnected += (s, e) => ConnectionState = ConnectionState.Awaiting;
            VridgeService.Instance.StreamStarted += (s, e) => OnStreamStarted();
            VridgeService.Instance.StreamEnded += (s, e) => OnStreamEnded();

            if (VridgeService.Instance.LastStatus == ConnectionStatus.Connected)
            {
                ConnectionState = ConnectionState.Connected;
                PhonePopupViewModel.ForceClosePopups();
            }

            SessionTimer.RefreshTimerTime();
            // Replaces the trial value with the account's current limits whenever premium data
            // changes.
            CyvovexServices.Instance.PremiumDataUpdated += (s, data) => { SessionTimer.RefreshTimerTime(); };
            InitDebug();
        }

        #endregion

        #region Commands

        public RelayCommand                                DisconnectCommand         { get; }
        public RelayCommand                                StartSteamVRCommand       { get; }
        public RelayCommand                                StartGamewarpCommand      { get; }
        public RelayCommand                                StopSteamVRCommand        { get; }
        public RelayCommand                                PlayWithOldSDKCommand     { get; }
        public RelayCommand                                ShowEnterIPDialogCommand  { get; }
        public ObservableCollection<IntegrationViewModel> IntegrationsList           { get; private set; }
        public SessionTimerViewModel                       SessionTimer              { get; set; }
        public ConnectionType SelectedConnectionType
        {
            // Read straight from the persisted settings, so the choice survives a restart.
            get => VridgeSettings.Current.ConnectionType;
            set
            {
                VridgeSettings.Current.ConnectionType = value;
                // Saves on every change, and then raises both radio flags because they are derived
                // from this value.
                VridgeSettings.Save();
                RaisePropertyChanged(() => SelectedConnectionType);
                RaisePropertyChanged(() => IsWiFiChecked);
                RaisePropertyChanged(() => IsUSBChecked);
            }
        }

        public bool IsWiFiChecked
        {
            get => SelectedConnectionType == ConnectionType.WiFi;
            // Unchecking is ignored, because radio buttons only report the newly checked option;
            // checking one switches the type and closes any open phone popup.
            set
            {
                if (value)
                {
                    SelectedConnectionType = ConnectionType.WiFi;
                    PhonePopupViewModel.ForceClosePopups();
                }
            }
        }

        public bool IsUSBChecked
        {
            get => SelectedConnectionType == ConnectionType.USB;
            set
            {
                if (value)
                {
                    SelectedConnectionType = ConnectionType.USB;
                    PhonePopupViewModel.ForceClosePopups();
                }
            }
        }

        /// <summary>
        /// Exposes the enum as its integer value, presumably for index-based view bindings; setting
        /// it writes the shared state without raising change notifications.
        /// </summary>
        public int ConnectionStateIndex
        {
            get => (int) ApplicationStates.ConnectionState;
            set => ApplicationStates.ConnectionState = (ConnectionState) value;
        }

        public bool IsPlaying => ConnectionState == ConnectionState.Streaming;

        public bool IsBusy
        {
            get => isBusy;
            set
            {
                isBusy = value;
                RaisePropertyChanged(() => IsBusy);
            }
        }

        public string IsBusyLabel
        {
            get => isBusyLabel;
            set
            {
                isBusyLabel = value;
                RaisePropertyChanged(() => IsBusyLabel);
            }
        }

        public ConnectionState ConnectionState
        {
            // Backed by the shared ApplicationStates rather than a field, so other parts of the
            // launcher see the same value.
            get => ApplicationStates.ConnectionState;
            set
            {
                SharedLogger.Info("Conn state: " + value);
                ApplicationStates.ConnectionState = value;
                // Entering Streaming rebuilds the live settings tabs before the view is notified.
                if (value == ConnectionState.Streaming)
                {
                    MainWindowViewModel.Instance.LiveSettingsTabManager.RefreshLiveSettingsTabs();
                }

                RaisePropertyChanged(() => ConnectionState);
                RaisePropertyChanged(() => ConnectionStateIndex);
                RaisePropertyChanged(() => IsTopBarVisible);
                RaisePropertyChanged(() => IsPlaying);
            }
        }

        public bool IsTopBarVisible
        {
            get
            {
                // The bar is hidden only in the Awaiting state.
                if (ConnectionState != ConnectionState.Awaiting) return true;
                return false;
            }
        }

        public GameWarpConfigViewModel GameWarpConfig { get; set; }

        private void LoadIntegrations()
        {
            // Each integration takes a config, a flag, a thumbnail, static and live settings
            // views, an action and a button label key; the order of Add calls is the order shown
            // in the list.
            IntegrationsList = new ObservableCollection<IntegrationViewModel>();

            GameWarpConfig = new GameWarpConfigViewModel();
            gameWarpIntegration = new IntegrationViewModel(GameWarpConfig, false, "/Content/Images/IntegrationThumbnails/game_warp.png", new GameWarpSettings(), new GameWarpLiveSettings(), OpenGameWarpPurchase, "UnlockLabel");
            // The GameWarp button is shown only when the user does not yet own it, so that it
            // opens the purchase page.
            ChangeGameWarpActionButtonDisplay(!UserStateViewModel.HasGameWarp);
            IntegrationsList.Add(gameWarpIntegration);

            var phoneController =
                new IntegrationViewModel(new PhoneControllerConfigViewModel(), false, "/Content/Images/IntegrationThumbnails/phone_controller.png", null, null, () => { AccountService.LaunchBrowser("https://go.vendor.example/VRidgeControllerGooglePlayLink", false); }, "IntegrationUseButton");
            IntegrationsList.Add(phoneController);

            mouseKeyboardConfig = new MouseKeyboardConfigViewModel();
            mouseKeyboardIntegration = new IntegrationViewModel(mouseKeyboardConfig, true, "/Content/Images/IntegrationThumbnails/mouse_keyboard.png", new MouseKeyboardSettings(), new MouseKeyboardLiveSettings(), null, "IntegrationUseButton");
            IntegrationsList.Add(mouseKeyboardIntegration);

            xboxControllerConfig = new XboxControllerConfigViewModel();
            xboxControllerIntegration = new IntegrationViewModel(xboxControllerConfig, true, "/Content/Images/IntegrationThumbnails/xbox.png", new XboxControllerSettings(), new XboxControllerLiveSettings(), null, "IntegrationUseButton");
            IntegrationsList.Add(xboxControllerIntegration);

            // Mouse/keyboard and Xbox controller exclude each other: turning one on turns the
            // other off. If no SteamVR directory is found, an error toast is shown and the option
            // is switched back off, but the other option is still turned off.
            mouseKeyboardConfig.ActiveChanged += (sender, isActive) =>
            {
                var steamvrDir = SteamvrHelper.FindSteamvrDirectory();
                if (isActive && steamvrDir == null)
                {
                    Toastr.ShowMessage(LocalizeDictionary.Instance.GetLocalizedObject("InstallSteamVRBeforeUsingThisOption", null, LocalizeDictionary.Instance.Culture).ToString(), MessageType.ERROR);
                    mouseKeyboardConfig.IsActive = false;
                }

                if (isActive)
                {
                    xboxControllerIntegration.IsActive = false;
                    xboxControllerConfig.IsActive      = false;
                }
            };
            xboxControllerConfig.ActiveChanged += (sender, isActive) =>
            {
                var steamvrDir = SteamvrHelper.FindSteamvrDirectory();
                if (isActive && steamvrDir == null)
                {
                    Toastr.ShowMessage(LocalizeDictionary.Instance.GetLocalizedObject("InstallSteamVRBeforeUsingThisOption", null, LocalizeDictionary.Instance.Culture).ToString(), MessageType.ERROR);
                    xboxControllerConfig.IsActive = false;
                }

                if (isActive)
                {
                    mouseKeyboardIntegration.IsActive = false;
                    mouseKeyboardConfig.IsActive      = false;
                }
            };

            // Moonlight has no card: it is started and stopped with the others and read by the live tabs.
            MoonlightIntegration = new IntegrationViewModel(new MoonlightIntegrationConfigViewModel(), false, null, null, null, null, null);

            // This Nolo integration is built but never added to IntegrationsList, so the start and
            // stop loops never see it.
            new IntegrationViewModel(new NoloIntegrationConfigViewModel(), true, "/Content/Images/IntegrationThumbnails/nolo.png", new NoloWirelessSettingsView(), new NoloWirelessLiveSettings(), null, "IntegrationUseButton");
        }

        private static void OpenGameWarpPurchase()
        {
            SteamHelper.Instance.OpenStoreOnProduct(DlcType.Gamewarp);
        }

        public void ChangeGameWarpActionButtonDisplay(bool isShown)
        {
            gameWarpIntegration.DisplayUseButton(isShown);
        }

        private void StartActiveIntegrations()
        {
            // Only integrations the user has marked active are started; StopActiveIntegrations
            // mirrors this, so it stops what is active at the moment the stream ends.
            foreach (var integration in IntegrationsList.Append(MoonlightIntegration))
            {
                if (integration.IsActive) integration.StartIntegration();
            }
        }
        private void StopActiveIntegrations()
        {
            foreach (var integration in IntegrationsList.Append(MoonlightIntegration))
            {
                if (integration.IsActive) integration.StopIntegration();
            }
        }

        private void Disconnect()
        {
            VridgeService.Instance.Disconnect(true);
        }

        private async void StartSteamVR()
        {
            // The checks run in order: the Steam client must be installed (otherwise its page
            // opens), async reprojection is turned off, and nothing starts while SteamVR is
            // already running.
            if (!SteamvrHelper.IsSteamInstalled())
            {
                Toastr.ShowMessage(Extensions.Localized("WarningInstallSteamClientFirst"), MessageType.WARNING);
                Process.Start("https://store.steampowered.com/about/");
                return;
            }

            if (SteamvrHelper.IsReprojectionEnabled())
            {
                Logger.Info("Async reprojection is enabled. Disabling...");
                SteamvrHelper.SetReprojection(false);
            }

            if (SteamvrHelper.IsSteamvrRunning())
            {
                Logger.Info("Steamvr is still running...");
                Toastr.ShowMessage(Extensions.Localized("WarningSteamvrIsRunning"), MessageType.WARNING);
                return;
            }

            // The state is set to Streaming before SteamVR is launched, and IsBusyLabel holds a
            // resource key name rather than display text.
            ConnectionState = ConnectionState.Streaming;
            IsBusy          = true;
            IsBusyLabel     = "PreparingVRidgeStreamLabel";

            // The timeout is 180 seconds, or 300 seconds when the Steam client is not running yet.
            int launchTimeoutSec = 180; // SteamVR needs a lot of time to start
            if (!SteamvrHelper.IsSteamRunning()) launchTimeoutSec += 120; // first start of Steam Client and updates can take pretty much time

            var sw = Stopwatch.StartNew();
            VridgeService.Instance.StartSteamvr();
            await WaitForProcess("vrserver", launchTimeoutSec);
            DiagnosticHelper.Insights.OnVrLaunch("SteamVR", sw);
        }

        private async void StartGamewarp()
        {
            // GameWarp is refused while the Moonlight integration is active.
            if (MoonlightIntegration != null && MoonlightIntegration.IsActive)
            {
                Toastr.ShowMessage(string.Format(Extensions.Localized("IsNotCompatibleWith"), "Moonlight", "GameWarp"), MessageType.ERROR);
                return;
            }

            if (!UserStateViewModel.HasGameWarp)
            {
                Toastr.ShowMessage(Extensions.Localized("NoGameWarpWarning"), MessageType.WARNING);
                // Leaves the warning on screen for 1750 ms before the store page opens.
                await Task.Delay(1750);
                OpenGameWarpPurchase();
                return;
            }

            if (SteamvrHelper.IsSteamvrRunning())
            {
                Logger.Info("Steamvr is still running...");
                Toastr.ShowMessage(Extensions.Localized("WarningSteamvrIsRunning"), MessageType.WARNING);
                return;
            }

            IsPlayingWithGameWarp = true;
            IsBusy                = true;
            IsBusyLabel           = "PreparingVRidgeStreamLabel";
            ConnectionState       = ConnectionState.Streaming;
            GameWarpConfig.StartIntegration();
            // The session timer is suspended, so GameWarp play does not use up the trial
            // countdown.
            SessionTimer.IsSuspended = true;

            if (VridgeService.Instance.StartGamewarp())
            {
                DiagnosticHelper.Insights.OnVrLaunch("Gamewarp");
            }
            else
            {
                // If the service refuses to start GameWarp, OnStreamEnded undoes the GameWarp
                // start, returns the state to Connected and clears the busy flag before the error
                // box is shown.
                OnStreamEnded();
                CyvovexMessageBox.Show(Extensions.Localized("Error"), Extensions.Localized("ErrorUndefined"), CyvovexMessageBox.Buttons.Ok);
            }
        }

        /// <summary>
        /// Clears the GameWarp flag, stops its integration and resumes the timer, then asks the
        /// service to stop; the busy flag is cleared later by OnStreamEnded when the service
        /// reports that the stream ended.
        /// </summary>
        private async void StopStreaming()
        {
            IsBusy                   = true;
            IsBusyLabel              = "ClosingVRidgeStreamLabel";
            IsPlayingWithGameWarp    = false;
            GameWarpConfig.StopIntegration();
            SessionTimer.IsSuspended = false;
            VridgeService.Instance.StopStreaming();
        }

        private async void OpenExeFile()
        {
            var       sw         = Stopwatch.StartNew();
            // An empty FileName starts the dialog with no file selected; the filter shows only
            // .exe files under a localized label.
            var       openFileDialog = new OpenFileDialog {FileName = "", DefaultExt = ".exe"};
            string    exeFileLabel   = LocalizeDictionary.Instance.GetLocalizedObject("ExeFileLabel", null, LocalizeDictionary.Instance.Culture).ToString();
            openFileDialog.Filter = exeFileLabel + " (.exe)|*.exe";

            var result = openFileDialog.ShowDialog();
            // ShowDialog returns a nullable bool, so cancelling or closing the dialog returns
            // false or null and nothing starts.
            if (result == true)
            {
                var fileName = openFileDialog.FileName;
                ConnectionState = ConnectionState.Streaming;
                IsBusy          = true;
                IsBusyLabel     = "PreparingVRidgeStreamLabel";
                // Unlike the SteamVR path, integrations are started here before the game is
                // launched.
                StartActiveIntegrations();
                switch (VridgeService.Instance.StartLegacyGame(fileName))
                {
                    case StartStatus.AccessDenied:
                        Toastr.ShowMessage(Extensions.Localized("ErrorCouldNotWriteFiles"), MessageType.ERROR);
                        StopStreaming();
                        break;
                    case StartStatus.Started:
                        // The wait uses the executable's name without its extension, which is also
                        // the name shown in the timeout message.
                        await WaitForProcess(Path.GetFileNameWithoutExtension(fileName));
                        DiagnosticHelper.Insights.OnVrLaunch("Legacy", sw);
                        break;
                    case StartStatus.IncorrectPath:
                        Logger.Error("Process could not be started. More in Vridge log.");
                        StopStreaming();
                        break;
                    case StartStatus.UndefinedError:
                        Logger.Error("Process could not be started. More in Vridge log.");
                        StopStreaming();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// The inner loop polls LastStatus every 50 ms until it reaches Streaming or the timeout
        /// passes. On a timeout it shows the process name in title case ("vrserver" becomes
        /// "Steamvr"), returns to Connected and clears the busy flag. The comparison with &lt;
        /// relies on the order of the ConnectionStatus values.
        /// </summary>
        private async Task WaitForProcess(string name, int waitTimeSeconds = 30)
        {
            await Task.Run(async () =>
            {
                var stopwatch = new Stopwatch();
                var waitTime = new TimeSpan(0, 0, waitTimeSeconds); // max wait time for process to start
                stopwatch.Start();
                while (VridgeService.Instance.LastStatus < ConnectionStatus.Streaming && stopwatch.Elapsed < waitTime)
                {
                    await Task.Delay(50);
                }

                if (VridgeService.Instance.LastStatus < ConnectionStatus.Streaming)
                {
                    string displayName = name == "vrserver" ? "Steamvr" : name;
                    Toastr.ShowMessage(string.Format(Extensions.Localized("ErrorCouldNotBeStarted"), CultureInfo.CurrentCulture.TextInfo.ToTitleCase(displayName.ToLower())), MessageType.ERROR);
                    Logger.Error($"App start timed out for process: {name}");
                    ConnectionState = ConnectionState.Connected;
                    IsBusy = false;
                }
            });
        }

        /// <summary>
        /// Runs on the service's StreamStarted event; it clears the busy overlay, confirms the
        /// Streaming state, starts the active integrations and starts the trial countdown.
        /// </summary>
        private void OnStreamStarted()
        {
            IsBusy = false;
            ConnectionState = ConnectionState.Streaming;
            StartActiveIntegrations();
            SessionTimer.StartSessionTimer();
        }

        /// <summary>
        /// Also used as the cleanup for a failed GameWarp start; it clears the GameWarp flag, stops
        /// its integration and resumes the timer as StopStreaming does, stops integrations and the
        /// timer, returns to Connected and closes any phone popups.
        /// </summary>
        private void OnStreamEnded()
        {
            IsPlayingWithGameWarp    = false;
            GameWarpConfig.StopIntegration();
            SessionTimer.IsSuspended = false;
            StopActiveIntegrations();
            SessionTimer.StopSessionTimer();
            ConnectionState = ConnectionState.Connected;
            PhonePopupViewModel.ForceClosePopups();
            IsBusy = false;
        }

        private async void ShowEnterIPDialog()
        {
            // Manual IP entry is offered only while waiting for a connection; a null device,
            // returned when the popup is dismissed, does nothing.
            if (ConnectionState == ConnectionState.Awaiting)
            {
                var device = await PhonePopupViewModel.OpenManualIPPopup();
                if (device != null)
                {
                    VridgeService.Instance.SetConnection(device);
                }
            }
        }

        private async Task SeekConnectionIfNeedInfinitely(CancellationToken cancel)
        {
            try
            {
                while (!cancel.IsCancellationRequested)
                {
                    // Polls only while waiting for a connection and not just after a disconnect,
                    // so a phone that was just dropped is not offered again at once.
                    if (ConnectionState == ConnectionState.Awaiting && !VridgeService.Instance.RecentlyDisconnect)
                    {
                        var device = VridgeService.Instance.GetNextConnectableDevice(SelectedConnectionType);
                        if (device != null)
                        {
                            // An accepted phone becomes the one the server connects to; a declined
                            // one is passed to IgnorePhone with 10 so that it is not offered again on
                            // the next loop; a skipped dialog also counts as declined.
                            if (await ShowPhoneConfirmationDialog(device))
                                VridgeService.Instance.SetConnection(device);
                            else
                                VridgeService.Instance.IgnorePhone(device, 10);
                        }
                    }

                    // Any exception, including the TaskCanceledException from a cancelled delay,
                    // leaves the loop and goes to the diagnostic handler, so polling does not
                    // resume afterwards.
                    await Task.Delay(1000, cancel);
                }
            }
            catch (Exception e)
            {
                if (Debugger.IsAttached) Debugger.Break();
                DiagnosticHelper.HandleException(e);
            }
        }

        private async Task<bool> ShowPhoneConfirmationDialog(PhoneDefinition phone)
        {
            // if windows opening or another dialog opened, just skip and handle it next time
            bool wasAccepted = false;
            // The popup must be opened on the UI thread; Invoke with an async lambda returns the
            // lambda's Task, which is awaited here so that wasAccepted holds the final answer.
            await Application.Current.Dispatcher.Invoke(async () =>
            {
                // The state is checked again on the UI thread because it may have changed since
                // the background loop checked it.
                if (ConnectionState == ConnectionState.Awaiting)
                {
                    if (PhonePopupViewModel.IsOpen)
                    {
                        wasAccepted = false;
                        return;
                    }

                    if (Application.Current != null && Application.Current.MainWindow != null)
                    {
                        Application.Current.MainWindow.Activate();
                        var result = await PhonePopupViewModel.OpenPhonePopup(phone);
                        // Only an explicit true counts as accepted; null or false is treated as
                        // declined.
                        wasAccepted = result.HasValue && result.Value;
                    }
                    else
                    {
                        wasAccepted = false; // wait for opening
                    }
                }
            });
            return wasAccepted;
        }

        #endregion
    }
}
