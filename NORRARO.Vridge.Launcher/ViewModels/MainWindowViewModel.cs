/*
 * Root view model of the main window. Its constructor publishes itself through the static
 * Instance, then builds the child view models, giving one ConnectionStateViewModel to both the
 * user-state view model and the live-settings tab manager. The selected view is not stored here
 * but in ApplicationStates.ViewState, exposed both as the enum and as an int index. The commands
 * open web pages through AccountService.LaunchBrowser or the store page for the full product.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NORRARO.Vridge.Launcher.Enums;
using NORRARO.Vridge.Launcher.Global;
using NORRARO.Vridge.Launcher.Services.Account;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.Launcher.ViewModels.SettingsVM;
using NORRARO.Vridge.Launcher.ViewModels.Discover;
using NORRARO.Vridge.Launcher.ViewModels.Settings.Live_Tabs;
using WPFLocalizeExtension.Engine;


namespace NORRARO.Vridge.Launcher.ViewModels
{
    public class MainWindowViewModel : ViewModelBase
    {
        /// <summary>
        /// Set by the constructor, so the most recently constructed window model wins;
        /// CloseRootDialogIfExists needs at least one to exist.
        /// </summary>
        public static MainWindowViewModel Instance;

        private bool isRootDialogOpen;
        private LiveSettingsTabManager liveSettingsTabManager;

        public MainWindowViewModel()
        {
            // Assigned before the children are built, so code running inside their constructors
            // already sees this instance.
            Instance = this;

            SettingsViewModel = new SettingsViewModel();
            ConnectionStateViewModel = new ConnectionStateViewModel();
            UserStateViewModel = new UserStateViewModel(ConnectionStateViewModel);
            DiscoverViewModel = new DiscoverViewModel();
            liveSettingsTabManager = new LiveSettingsTabManager(ConnectionStateViewModel, SettingsViewModel);

            GoToWebCommand = new RelayCommand<string>(GoToWeb);
            GoToBuyPageCommand = new RelayCommand(GoToBuyPage);
            GoToUSBInstructionCommand = new RelayCommand(GoToUSBInstruction);
            GoToWiFiInstructionCommand = new RelayCommand(GoToWiFiInstruction);
        }

        public RelayCommand<string> GoToWebCommand { get; }
        public RelayCommand GoToBuyPageCommand { get; }
        public RelayCommand GoToUSBInstructionCommand { get; }
        public RelayCommand GoToWiFiInstructionCommand { get; }
        public SettingsViewModel SettingsViewModel { get; }
        public LiveSettingsTabManager LiveSettingsTabManager
        {
            get => liveSettingsTabManager;
            set
            {
                liveSettingsTabManager = value;
                RaisePropertyChanged(() => LiveSettingsTabManager);
            }
        }
        public UserStateViewModel UserStateViewModel { get; }

        public ConnectionStateViewModel ConnectionStateViewModel { get; }
        public DiscoverViewModel DiscoverViewModel { get; }

        public bool IsRootDialogOpen
        {
            get => isRootDialogOpen;
            set
            {
                isRootDialogOpen = value;
                RaisePropertyChanged("IsRootDialogOpen");
            }
        }

        /// <summary>
        /// Integer view of the shared view state for index-based controls; the value is cast
        /// without a range check, so any int is stored as a ViewState value.
        /// </summary>
        public int ViewStateIndex
        {
            get => (int)ApplicationStates.ViewState;
            set
            {
                ApplicationStates.ViewState = (ViewState)value;
                RaisePropertyChanged(() => ViewStateIndex);
            }
        }

        public ViewState ViewState
        {
            get => ApplicationStates.ViewState;
            set
            {
                
                ApplicationStates.ViewState = value;
                RaisePropertyChanged(() => ViewState);
                // Both notifications are raised because both properties read the same shared
                // state.
                RaisePropertyChanged(() => ViewStateIndex);
            }
        }

        public void GoToWeb(string url)
        {
            AccountService.LaunchBrowser(url, false);
        }
        public void GoToBuyPage()
        {
            SteamHelper.Instance.OpenStoreOnProduct(SteamHelper.VridgeFullAppId);
        }
        /// <summary>
        /// Starts from English and walks the supported languages, taking the one whose two-letter
        /// name matches the current UI culture. A de-DE culture with German supported gives "de";
        /// an unsupported culture such as ja-JP leaves "en".
        /// </summary>
        public void GoToUSBInstruction()
        {
            var url = "https://support.google.com/nexus/answer/2812516?hl=";
            var cultures = App.GetSupportedLanguages();
            var language = "en";
            foreach (var c in cultures)
            {
                if (LocalizeDictionary.Instance.Culture.TwoLetterISOLanguageName == c.TwoLetterISOLanguageName)
                    language = c.TwoLetterISOLanguageName;
            }

            // The chosen code fills the trailing hl= query parameter.
            url += language;
            AccountService.LaunchBrowser(url, false);
        }
        public void GoToWiFiInstruction()
        {
            AccountService.LaunchBrowser(
                "https://www.howtogeek.com/222249/whats-the-difference-between-2.4-ghz-and-5-ghz-wi-fi-and-which-should-you-use/", false);
        }

        /// <summary>
        /// Closes the dialog through the IsRootDialogOpen binding; setting it when no dialog is
        /// open only re-raises the notification.
        /// </summary>
        public static void CloseRootDialogIfExists()
        {
            Instance.IsRootDialogOpen = false;
        }
    }
}
