using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Win32;
using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop;
using NORRARO.Vridge.Launcher.Enums;
using NORRARO.Vridge.Launcher.Global;
using NORRARO.Vridge.Launcher.Model.Integrations;
using NORRARO.Vridge.Launcher.Services;
using NORRARO.Vridge.Launcher.Services.Account;
using NORRARO.Vridge.Launcher.Utilities;
using NORRARO.Vridge.Launcher.ViewModels.Integrations;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Exceptionless;
using NORRARO.Vridge.SharedUtils.Settings;
using SteamvrHelper = NORRARO.Vridge.SharedUtils.Settings.Helpers.SteamvrHelper;

using WPFLocalizeExtension.Engine;
using IntegrationType = NORRARO.Vridge.Launcher.Enums.IntegrationType;
using static NORRARO.Vridge.Launcher.Services.VridgeService;
using static NORRARO.Vridge.Launcher.Global.ApplicationStates;
using static NORRARO.Vridge.Launcher.Global.Toastr;
using Task = System.Threading.Tasks.Task;

namespace NORRARO.Vridge.Launcher.ViewModels
{
    public class ConnectionStateViewModel : ViewModelBase
    {



        public ConnectionStateViewModel()
        {
            SessionTimer = new SessionTimerViewModel();
            PhonePopupViewModel = new PhonePopupViewModel();
            ShowEnterIPDialogCommand = new RelayCommand(ShowEnterIPDialog);
            PlayWithOldSDKCommand = new RelayCommand(OpenExeFile);
            StopSteamVRCommand = new RelayCommand(StopStreaming);
            StartSteamVRCommand = new RelayCommand(StartSteamVR);
            DisconnectCommand = new RelayCommand(Disconnect);
            
            LoadIntegrations();

            Task.Run( () => SeekConnectionIfNeedInfinitely(CancellationToken.None));

            Instance.Connected += (s, e) =>
            {
                ConnectionState = ConnectionState.Connected;
                PhonePopupViewModel.ForceClosePopups();
            };
            Instance.Disconnected += (s, e) =>
            {
                ConnectionState = ConnectionState.Awaiting;
            };
            Instance.StreamStarted += (s, e) => OnStreamStarted();
            Instance.StreamEnded += (s, e) => OnStreamEnded();
           
            
            if (Instance.LastStatus == ConnectionStatus.Connected)
            {
                ConnectionState = ConnectionState.Connected;
                PhonePopupViewModel.ForceClosePopups();
            }
            SessionTimer.RefreshTimerTime();
            AccountService.PremiumDataUpdated += (s, data) => SessionTimer.RefreshTimerTime();

            InitDebug();
        }

        private void InitDebug()
        {
        }
        

        #region MainProperties
        public MoonLightIntegrationVM MoonlightIntegration { get; set; }

        public PhonePopupViewModel PhonePopupViewModel { get; set; }


        public RelayCommand DisconnectCommand { get; }

        public RelayCommand StartSteamVRCommand { get; }

        public RelayCommand StopSteamVRCommand { get; }

        public RelayCommand PlayWithOldSDKCommand { get; }

        public RelayCommand ShowEnterIPDialogCommand { get; }

        public ObservableCollection<IntegrationViewModel> IntegrationsList { get; private set; }

        
        public SessionTimerViewModel SessionTimer { get; set; }

        public ConnectionType SelectedConnectionType
        {
            get => VridgeSettings.Current.ConnectionType;
            set
            {
                VridgeSettings.Current.ConnectionType = value;
                VridgeSettings.Save();
                RaisePropertyChanged(() => SelectedConnectionType);
                RaisePropertyChanged(() => IsWiFiChecked);
                RaisePropertyChanged(() => IsUSBChecked);
            }
        }

        public bool IsWiFiChecked
        {
            get => SelectedConnectionType == ConnectionType.WiFi;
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


        private bool isPhoneConnecting;
        public bool IsPhoneConnecting
        {
            get => isPhoneConnecting;
            set
            {
                isPhoneConnecting = value;
                RaisePropertyChanged(() => IsPhoneConnecting);
            }
        }

        public int ConnectionStateIndex
        {
            get => (int)ConnectionState;
            set => ApplicationStates.ConnectionState = (ConnectionState)value;
        }
        public bool IsPlaying
        {
            get => ConnectionState == ConnectionState.Streaming;
        }


        private bool isBusy = false;
        public bool IsBusy
        {
            get => isBusy;
            set
            {
                isBusy = value;
                RaisePropertyChanged(() => IsBusy);
            }
        }

        private string isBusyLabel;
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
            get => ApplicationStates.ConnectionState;
            set
            {
                SharedLogger.Info("Conn state: " + value);
                ApplicationStates.ConnectionState = value;
                if (value == ConnectionState.Awaiting)
                    IsPhoneConnecting = false;

                RaisePropertyChanged(() => ConnectionState);
                RaisePropertyChanged(() => ConnectionStateIndex);
                RaisePropertyChanged(() => IsTopBarVisible);
                RaisePropertyChanged(() => IsPlaying);
            }
        }

        public bool IsTopBarVisible => ConnectionState != ConnectionState.Awaiting;

        #endregion

        #region Loading
        private void LoadIntegrations()
        {
            var moonLightIntegrationModel = new MoonlightIntegration
            {
                IsActive = VridgeSettings.Current.MoonlightMode
            };
            MoonlightIntegration = new MoonLightIntegrationVM(moonLightIntegrationModel);

            IntegrationsList = new ObservableCollection<IntegrationViewModel>
            {
                MoonlightIntegration
            };
        }

        #endregion

        #region Command Handlers

        private void StartActiveIntegrations()
        {
            foreach(var integration in IntegrationsList)
            {
                if (integration.IsActive)
                    integration.StartIntegration();
            }
        }
        private void StopActiveIntegrations()
        {
            foreach (var integration in IntegrationsList)
            {
                if (integration.IsActive)
                    integration.StopIntegration();
            }
        }
        
        private void Disconnect()
        {
            Instance.Disconnect(true);
        }
        private async void StartSteamVR()
        {
            if (!SteamvrHelper.IsSteamInstalled())
            {
                ShowMessage("WarningInstallSteamClientFirst".Localized(), MessageType.WARNING);
                Process.Start("http://store.steampowered.com/about/");
                return;
            }
            if (SteamvrHelper.IsReprojectionEnabled())
            {
                Logger.Info("Async reprojection is enabled. Disabling...");
                SteamvrHelper.SetReprojection(false);
            }

            ConnectionState = ConnectionState.Streaming;
            IsBusy = true;
            IsBusyLabel = LocalizeDictionary.Instance.GetLocalizedObject("PreparingVRidgeStreamLabel", null, LocalizeDictionary.Instance.Culture).ToString();
            var waitTime = 20;
            if (!SteamvrHelper.IsSteamRunning())
            {
                waitTime += 30;
            }

            await WaitForProcess("vrserver", waitTime);
            Instance.StartSteamvr();
        }
        private async void StopStreaming()
        {
            IsBusy = true;
            IsBusyLabel = LocalizeDictionary.Instance.GetLocalizedObject("ClosingVRidgeStreamLabel", null, LocalizeDictionary.Instance.Culture).ToString();
            Instance.StopStreaming();
        }
        private async void OpenExeFile()
        {
            var dialog = new OpenFileDialog
            {
                FileName = "", // Default file name
                DefaultExt = ".exe", // Default file extension
            };

            var localizedStr = LocalizeDictionary.Instance.GetLocalizedObject("ExeFileLabel", null,
                LocalizeDictionary.Instance.Culture).ToString();
            dialog.Filter = localizedStr + " (.exe)|*.exe";


            var result = dialog.ShowDialog();

            if (result == true)
            {
                var filename = dialog.FileName;
                ConnectionState = ConnectionState.Streaming;
                IsBusy = true;
                IsBusyLabel = LocalizeDictionary.Instance.GetLocalizedObject("PreparingVRidgeStreamLabel", null, LocalizeDictionary.Instance.Culture).ToString();
                StartActiveIntegrations();

                switch (Instance.StartLegacyGame(filename))
                {
                    case Responses.StartStatus.ExceptionError:
                        ShowMessage("ErrorCouldNotWriteFiles".Localized(), MessageType.ERROR);
                        StopStreaming();
                        break;
                    case Responses.StartStatus.OK:
                        await WaitForProcess(Path.GetFileNameWithoutExtension(filename));
                        break;
                    case Responses.StartStatus.StartError:
                        Logger.Error("Process could not be started. More in Vridge log.");
                        StopStreaming();
                        break;
                    case Responses.StartStatus.BrokenConfig:
                        Logger.Error("Process could not be started. More in Vridge log.");
                        StopStreaming();
                        break;
                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }
        
        #endregion

        #region Other methods
        private async Task WaitForProcess(String name, int waitTimeSeconds = 30)
        {
            var waitSteamTask = new Task(async () =>
            {
                Stopwatch w = new Stopwatch();
                TimeSpan waitTime = new TimeSpan(0, 0, waitTimeSeconds);
                Process steamVrProcess = null;

                w.Start();

                while (steamVrProcess == null && w.Elapsed < waitTime)
                {
                    var processes = Process.GetProcessesByName(name);
                    if (processes.Length > 0)
                        steamVrProcess = processes.FirstOrDefault();
                    await Task.Delay(50);
                }

                if (steamVrProcess == null && Instance.LastStatus < ConnectionStatus.Disconnecting)
                {
                    var steamvr = name == "vrserver" ? "Steamvr" : name;
                    ShowMessage(
                        string.Format("ErrorCouldNotBeStarted".Localized(),
                            CultureInfo.CurrentCulture.TextInfo.ToTitleCase(steamvr.ToLower())), MessageType.ERROR);
                    Logger.Error("App start timed out for process: " + name);
                    ConnectionState = ConnectionState.Connected;
                    IsBusy = false;
                }
            });
            waitSteamTask.Start();
            await waitSteamTask;
        }


        private void OnStreamStarted()
        {
            IsBusy = false;
            ConnectionState = ConnectionState.Streaming;
            StartActiveIntegrations();
            SessionTimer.StartSessionTimer();
        }

        private void OnStreamEnded()
        {
            StopActiveIntegrations();
            SessionTimer.StopSessionTimer();
            ConnectionState = ConnectionState.Connected;
            PhonePopupViewModel.ForceClosePopups();
            IsBusy = false;
        }

        private async void ShowEnterIPDialog()
        {
            if (ConnectionState != ConnectionState.Awaiting)
            {
                return;
            }

            PhoneDefinition phone = await PhonePopupViewModel.OpenManualIPPopup();

            if (phone != null)
            {
                Instance.SetConnection(phone);
            }
        }

        private async Task SeekConnectionIfNeedInfinitely(CancellationToken cancel)
        {
            try
            {
                while (!cancel.IsCancellationRequested)
                {
                    if (ConnectionState == ConnectionState.Awaiting &&
                        !Instance.RecentlyDisconnect)
                    {
                        var device = Instance.GetNextConnectableDevice(SelectedConnectionType);

                        if (device != null)
                        {
                            var phoneConfirmed = await ShowPhoneConfirmationDialog(device);

                            if (phoneConfirmed)
                            {
                                IsPhoneConnecting = true;
                                Instance.SetConnection(device);
                            }
                            else
                            {
                                Instance.IgnorePhone(device);
                            }
                        }
                    }
                    await Task.Delay(1000, cancel);
                }
            }
            catch (Exception ex)
            {
                if (Debugger.IsAttached)
                    Debugger.Break();
                ExceptionlessHelper.ReportFatalAndDie(ex);
            }
        }

        private async Task<bool> ShowPhoneConfirmationDialog(PhoneDefinition phone)
        {
            bool wasAccepted = false;
            await System.Windows.Application.Current.Dispatcher.Invoke(async () =>
            {
                if (ConnectionState == ConnectionState.Awaiting)
                {
                    if (PhonePopupViewModel.IsOpen)
                    {
                        wasAccepted = false;
                        return;
                    }

                    if (System.Windows.Application.Current != null &&
                        System.Windows.Application.Current.MainWindow != null)
                    {
                        System.Windows.Application.Current.MainWindow.Activate(); //Bring the window to the front

                        wasAccepted = await PhonePopupViewModel.OpenPhonePopup(phone.DisplayName) ?? false;
                    }
                    else
                    {
                        wasAccepted = false;
                    }
                }
            });
            return wasAccepted;
        }
        #endregion
    }
}
