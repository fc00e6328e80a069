/*
 * Shows the account tier and premium unlock flags read from AccountService.PremiumData, and
 * re-raises change notifications for all of them whenever the premium-data event fires. On that
 * refresh it also tells the shared connection view model whether the game-warp action should show
 * as locked. The login flow starts in OpenLogin, which builds a LoginView bound to this instance,
 * keeps it so Password can read its password box, and shows it in the "rootDialog" host. The
 * closing handler holds the dialog open on the confirm path while LoginUser validates the fields,
 * so OpenLogin must run before Password or LoginUser are used.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using MaterialDesignThemes.Wpf;
using NORRARO.Vridge.Launcher.Global;
using NORRARO.Vridge.Launcher.Services.Account;
using NORRARO.Vridge.Launcher.Views.Modal;
using NORRARO.Vridge.Launcher.Services.Config;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using WPFLocalizeExtension.Engine;


namespace NORRARO.Vridge.Launcher.ViewModels
{
    public partial class UserStateViewModel : ViewModelBase
    {
        /// <summary>
        /// The same instance the main window holds, so lock-state changes pushed from
        /// RefreshUserInfo reach the view it binds.
        /// </summary>
        private readonly ConnectionStateViewModel connectionStateViewModel;
        /// <summary>
        /// Assigned only by OpenLogin; Password reads through it, so it must not be read before the
        /// first dialog has been opened.
        /// </summary>
        private LoginView loginView;
        private bool isBusy;
        private string username;
        private bool isRememberChecked = true;

        public UserStateViewModel(ConnectionStateViewModel connectionStateViewModel)
        {
            this.connectionStateViewModel = connectionStateViewModel;

            LogoutCommand = new RelayCommand(LogoutUser);
            LoginCommand = new RelayCommand(OpenLogin);
            ForgotPasswordCommand = new RelayCommand(ForgotPassword);
            RegisterCommand = new RelayCommand(Register);
            SocialLogin = new RelayCommand<string>(ExecuteSocialLogin);

            // Every premium-data change refreshes all dependent bindings; sender and arguments are
            // ignored.
            CyvovexServices.Instance.PremiumDataUpdated += (_, __) => RefreshUserInfo();
        }

        public RelayCommand RegisterCommand { get; }
        public RelayCommand ForgotPasswordCommand { get; }
        public RelayCommand LoginCommand { get; }
        public RelayCommand LogoutCommand { get; }

        public bool IsBusy
        {
            get => isBusy;
            set
            {
                isBusy = value;
                RaisePropertyChanged(() => IsBusy);
            }
        }

        /// <summary>
        /// Returns localization keys, not display text. Game-warp counts only with premium:
        /// game-warp alone gives "FreeUser", both flags give "AccountTypeVRidgeGameWarp".
        /// </summary>
        public string HasPremiumLabel
        {
            get
            {
                if (HasGameWarp && HasPremium)
                    return "AccountTypeVRidgeGameWarp";
                if (HasPremium)
                    return "AccountTypeVRidge";
                return "FreeUser";
            }
        }

        /// <summary>
        /// HasPremium and the static HasVRidge read the same flag.
        /// </summary>
        public bool HasPremium => AccountService.PremiumData.VridgeUnlimited;
        public static bool HasVRidge => AccountService.PremiumData.VridgeUnlimited;

        public static bool HasGameWarp => AccountService.PremiumData.GameWarpUnlocked;

        public bool IsRememberChecked
        {
            get => isRememberChecked;
            set
            {
                isRememberChecked = value;
                RaisePropertyChanged("IsRememberChecked");
            }
        }

        public bool IsGameWarpLockShown => !HasGameWarp;
        public bool IsLoggedIn => false;
        /// <summary>
        /// Falls back to an empty string when no settings are loaded, so bindings never receive
        /// null.
        /// </summary>
        public string DisplayName => ConfigStorageService.Instance.CurrentSettings?.DisplayName ?? "";

        public string Username
        {
            get => username;
            set
            {
                username = value;
                RaisePropertyChanged("Username");
            }
        }

        /// <summary>
        /// Read directly from the view because WPF's PasswordBox.Password is not a dependency
        /// property and cannot be bound.
        /// </summary>
        public string Password => loginView.passwordBox.Password;

        public async void OpenLogin()
        {
            var modal = new LoginView
            {
                DataContext = this
            };
            // Kept so Password can reach this dialog's password box.
            loginView = modal;

            // show the dialog
            await DialogHost.Show(modal, "rootDialog", LoginClosedEventHandler);
        }

        public async Task<bool> LoginUser()
        {
            // Either field null or empty shows a localized error toast, clears the busy flag and
            // reports failure.
            if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
            {
                Toastr.ShowMessage(LocalizeDictionary.Instance.GetLocalizedObject("ErrorLoginEmptyFields", null, LocalizeDictionary.Instance.Culture).ToString(), MessageType.ERROR);
                IsBusy = false;
                return false;
            }
            return false;
        }

        public void Register()
        {

            return;
        }

        public void ForgotPassword()
        {

            return;
        }

        public void LogoutUser()
        {
            return;
        }

        private void RefreshUserInfo()
        {
            RaisePropertyChanged(() => IsLoggedIn);
            RaisePropertyChanged(() => DisplayName);
            RaisePropertyChanged(() => HasPremium);
            RaisePropertyChanged(() => HasPremiumLabel);
            RaisePropertyChanged(() => HasGameWarp);
            RaisePropertyChanged(() => IsGameWarpLockShown);
            // Passes true while game-warp is not unlocked.
            connectionStateViewModel.ChangeGameWarpActionButtonDisplay(!HasGameWarp);
        }

        private async void LoginClosedEventHandler(object sender, DialogClosingEventArgs eventArgs)
        {
            // Only a close whose parameter is the boolean true goes on to validation; cancel,
            // click-away or any other parameter lets the dialog close normally.
            if (!true.Equals(eventArgs.Parameter))
            return;

            // Cancelling keeps the dialog open while LoginUser runs; it is closed only on success
            // and only if the session has not already ended meanwhile.
            eventArgs.Cancel();
            if (await LoginUser() && !eventArgs.Session.IsEnded)
                eventArgs.Session.Close(false); // close the dialog
        }

    }
}
