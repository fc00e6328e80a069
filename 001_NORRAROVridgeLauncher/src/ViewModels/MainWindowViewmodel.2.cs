using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using MaterialDesignThemes.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using NORRARO.Shared.Config.Updater;
using NORRARO.Vridge.Launcher.Enums;
using NORRARO.Vridge.Launcher.Global;
using NORRARO.Vridge.Launcher.Services;
using NORRARO.Vridge.Launcher.Services.Account;
using NORRARO.Vridge.Launcher.Services.Config;
using NORRARO.Vridge.Launcher.Utilities;
using NORRARO.Vridge.Launcher.ViewModels.SettingsVM;
using NORRARO.Vridge.Launcher.Views.Modal;
using NORRARO.WebAPI.Contracts;
using NORRARO.WebAPI.Contracts.DTO.Responses.Updater;
using WPFLocalizeExtension.Engine;

namespace NORRARO.Vridge.Launcher.ViewModels
{
    public class UpdateChannelViewModel : ViewModelBase
	{
		private bool isCustom;

		private UpdateChannel channelName;

		private string channelDescription;

		private string version;

		private string androidVersionLink;

		private string androidVersionLinkLabel;

		private string installInstructions;

		private string patchNotes;

		private bool isActive;

		public bool IsCustom
		{
			get
			{
				return isCustom;
			}
			set
			{
				isCustom = value;
				RaisePropertyChanged("IsCustom");
			}
		}

		public bool IsActive
		{
			get
			{
				return isActive;
			}
			set
			{
				isActive = value;
				RaisePropertyChanged("IsActive");
			}
		}

		public UpdateChannel ChannelName
		{
			get
			{
				return channelName;
			}
			set
			{
				channelName = value;
				RaisePropertyChanged("ChannelName");
			}
		}

		public string ChannelDescription
		{
			get
			{
				return channelDescription;
			}
			set
			{
				channelDescription = value;
				RaisePropertyChanged("ChannelDescription");
			}
		}

		public string Version
		{
			get
			{
				return version;
			}
			set
			{
				version = value;
				RaisePropertyChanged("Version");
			}
		}

		public string AndroidVersionLink
		{
			get
			{
				return androidVersionLink;
			}
			set
			{
				androidVersionLink = value;
				RaisePropertyChanged("AndroidVersionLink");
			}
		}

		public string AndroidVersionLinkLabel
		{
			get
			{
				return androidVersionLinkLabel;
			}
			set
			{
				androidVersionLinkLabel = value;
				RaisePropertyChanged("AndroidVersionLinkLabel");
			}
		}

		public string InstallInstructions
		{
			get
			{
				return installInstructions;
			}
			set
			{
				installInstructions = value;
				RaisePropertyChanged("InstallInstructions");
			}
		}

		public string PatchNotes
		{
			get
			{
				return patchNotes;
			}
			set
			{
				patchNotes = value;
				RaisePropertyChanged("PatchNotes");
			}
		}

		public UpdateChannelViewModel(UpdateChannel channelType)
		{
			ChannelName = channelType;
			IsActive = true;
			IsCustom = false;
			switch (channelType)
			{
			case UpdateChannel.ChannelStable:
				ChannelDescription = "ChannelStableDescription";
				ChannelDescription = "ChannelStableDescription";
				AndroidVersionLink = "http://go.vendor.example/settings-vridge-stable";
				AndroidVersionLinkLabel = "ChannelStableLinkLabel";
				InstallInstructions = "ChannelStableInstructions";
				break;
			case UpdateChannel.ChannelBeta:
				ChannelDescription = "ChannelBetaDescription";
				AndroidVersionLink = "http://go.vendor.example/settings-vridge-beta";
				AndroidVersionLinkLabel = "ChannelBetaLinkLabel";
				InstallInstructions = "ChannelBetaInstructions";
				break;
			case UpdateChannel.ChannelCustom:
				IsCustom = true;
				break;
			}
			TryDownloadingUpdateInfo();
		}

		public void TryDownloadingUpdateInfo()
		{
			string localized = "NotAvailableShort".Localized();
			Version = localized;
			PatchNotes = localized;
			Task.Run(delegate
			{
				try
				{
					UpdateInfoDTO updateInfoDTO = DownloadUpdateInfo();
					if (updateInfoDTO != null)
					{
						Logger.Debug("Downloaded update info for: " + updateInfoDTO.VersionString);
					}
				}
				catch (Exception ex)
				{
					Logger.Warn($"Can't download update ({ChannelName}/{ChannelDescription}) details: {ex}");
				}
			});
		}

		public UpdateInfoDTO DownloadUpdateInfo()
		{
			string text = ChannelName.AsUpdaterString();
			string text2 = ((ChannelName == UpdateChannel.ChannelCustom) ? ChannelDescription : "0");
			if (text == "CUSTOM" && (text2 == null || text2.Length < 2))
			{
				PatchNotes = "";
				Version = "";
				return null;
			}
			UpdateInfoDTO info = AccountService.API.Public.GetUpdaterInfo(text, text2, "2.0.3.0").Result;
			Application.Current.Dispatcher.Invoke(delegate
			{
				Version = info.VersionString;
				PatchNotes = info.PatchNotes;
				UpdateMobileVersionDTO updateMobileVersionDTO = info.MobileVersions?.FirstOrDefault((UpdateMobileVersionDTO x) => x.System == UpdaterConfigModel.MobileOS.Android);
				if (updateMobileVersionDTO != null)
				{
					AndroidVersionLink = updateMobileVersionDTO.DownloadLink;
				}
				else
				{
					AndroidVersionLink = "";
					AndroidVersionLinkLabel = "";
				}
			});
			return info;
		}
	}

	public class UserStateViewModel : ViewModelBase
	{
		private readonly ConnectionStateViewModel connectionStateViewModel;

		private LoginView loginView;

		private bool isBusy;

		private string username;

		private bool isRememberChecked;

		public RelayCommand RegisterCommand { get; }

		public RelayCommand ForgotPasswordCommand { get; }

		public RelayCommand LoginCommand { get; }

		public RelayCommand LogoutCommand { get; }

		public RelayCommand<string> SocialLogin { get; }

		public bool IsBusy
		{
			get
			{
				return isBusy;
			}
			set
			{
				isBusy = value;
				RaisePropertyChanged((Expression<Func<bool>>)(() => IsBusy));
			}
		}

		public string HasPremiumLabel
		{
			get
			{
				if (!HasPremium)
				{
					return "FreeUser";
				}
				return "PremiumUser";
			}
		}

		public bool HasPremium => AccountService.PremiumData.VridgeUnlimited;

		public bool IsRememberChecked
		{
			get
			{
				return isRememberChecked;
			}
			set
			{
				isRememberChecked = value;
				RaisePropertyChanged("IsRememberChecked");
			}
		}

		public bool IsLoggedIn => AccountService.API.IsLoggedIn || ConfigStorageService.Instance.HasValidRefreshToken;

		public string DisplayName => ConfigStorageService.Instance.CurrentSettings?.DisplayName ?? "";

		public string Username
		{
			get
			{
				return username;
			}
			set
			{
				username = value;
				RaisePropertyChanged("Username");
			}
		}

		public string Password => loginView.passwordBox.Password;

		public UserStateViewModel(ConnectionStateViewModel connectionStateViewModel)
		{
			this.connectionStateViewModel = connectionStateViewModel;
			LogoutCommand = new RelayCommand(LogoutUser);
			LoginCommand = new RelayCommand(OpenLogin);
			ForgotPasswordCommand = new RelayCommand(ForgotPassword);
			RegisterCommand = new RelayCommand(Register);
			SocialLogin = new RelayCommand<string>(ExecuteSocialLogin);
			AccountService.PremiumDataUpdated += delegate
			{
				RefreshUserInfo();
			};
		}

		public async void OpenLogin()
		{
			LoginView content = (loginView = new LoginView
			{
				DataContext = this
			});
			object obj = await DialogHost.Show(content, "rootDialog", LoginClosedEventHandler);
		}

		public async Task<bool> LoginUser()
		{
			IsBusy = true;
			if (string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password))
			{
				Toastr.ShowMessage(LocalizeDictionary.Instance.GetLocalizedObject("ErrorLoginEmptyFields", null, LocalizeDictionary.Instance.Culture).ToString(), MessageType.ERROR);
				IsBusy = false;
				return false;
			}
			try
			{
				await AccountService.Login(Username, Password, IsRememberChecked);
				Toastr.ShowMessage(LocalizeDictionary.Instance.GetLocalizedObject("LoggedIn", null, LocalizeDictionary.Instance.Culture).ToString(), MessageType.SUCCESS);
				return true;
			}
			catch (NORRARO.WebAPI.Proxy.Exceptions.APIClientException ex)
			{
				AccountService.Logout();
				string message;
				bool logToConsole = false;
				if (ex.Error == APIErrors.BAD_CREDENTIALS)
				{
					message = LocalizeDictionary.Instance.GetLocalizedObject("InvalidCredentials", null, LocalizeDictionary.Instance.Culture).ToString();
				}
				else if (ex.Error == APIErrors.UNAVAILABLE)
				{
					message = LocalizeDictionary.Instance.GetLocalizedObject("ErrorNoConnection", null, LocalizeDictionary.Instance.Culture).ToString();
					logToConsole = true;
				}
				else if (ex.Error == APIErrors.RemoteServerNonResponsive || ex.Error == APIErrors.RemoteServerTimeout)
				{
					message = LocalizeDictionary.Instance.GetLocalizedObject("ErrorServerUnresponsive", null, LocalizeDictionary.Instance.Culture).ToString();
					logToConsole = true;
				}
				else if (ex.Error == APIErrors.ConfigurationError)
				{
					message = LocalizeDictionary.Instance.GetLocalizedObject("ErrorAccountBanned", null, LocalizeDictionary.Instance.Culture).ToString();
				}
				else if (ex.Error == APIErrors.WrongUpdateChannel)
				{
					message = LocalizeDictionary.Instance.GetLocalizedObject("ErrorClientUpdateMissing", null, LocalizeDictionary.Instance.Culture).ToString();
				}
				else if (ex.Error == APIErrors.MAIL_NOT_CONFIRMED)
				{
					message = LocalizeDictionary.Instance.GetLocalizedObject("ErrorAccountNotConfirmed", null, LocalizeDictionary.Instance.Culture).ToString();
				}
				else
				{
					message = LocalizeDictionary.Instance.GetLocalizedObject("ErrorUndefined", null, LocalizeDictionary.Instance.Culture).ToString();
				}
				Logger.Error(ex.ToString());
				Toastr.ShowMessage(message, MessageType.ERROR);
			}
			finally
			{
				IsBusy = false;
			}
			return false;
		}

		private void ExecuteSocialLogin(string provider)
		{
			RPCHost.Instance.RequestSocialLogin(provider);
		}

		public void Register()
		{
			AccountService.LaunchBrowser("https://vendor.example/account/register", false);
		}

		public void ForgotPassword()
		{
			AccountService.LaunchBrowser("https://vendor.example/account/forgot", false);
		}

		public void LogoutUser()
		{
			AccountService.Logout();
			RefreshUserInfo();
		}

		private void RefreshUserInfo()
		{
			RaisePropertyChanged((Expression<Func<bool>>)(() => IsLoggedIn));
			RaisePropertyChanged((Expression<Func<string>>)(() => DisplayName));
			RaisePropertyChanged((Expression<Func<bool>>)(() => HasPremium));
			RaisePropertyChanged((Expression<Func<string>>)(() => HasPremiumLabel));
		}

		private async void LoginClosedEventHandler(object sender, DialogClosingEventArgs eventArgs)
		{
			bool? obj = (bool?)eventArgs.Parameter;
			bool valueOrDefault = obj == true;
			if (valueOrDefault)
			{
				eventArgs.Cancel();
				bool num = await LoginUser();
				if (num)
				{
					eventArgs.Session.Close(false);
				}
			}
		}
	}

	public class MainWindowViewModel : ViewModelBase
	{
		public static MainWindowViewModel Instance;

		private bool isRootDialogOpen;

		public RelayCommand<string> GoToWebCommand { get; }

		public RelayCommand GoToUSBInstructionCommand { get; }

		public RelayCommand GoToWiFiInstructionCommand { get; }

		public SettingsViewModel SettingsViewModel { get; }

		public UserStateViewModel UserStateViewModel { get; }

		public ConnectionStateViewModel ConnectionStateViewModel { get; }

		public bool IsRootDialogOpen
		{
			get
			{
				return isRootDialogOpen;
			}
			set
			{
				isRootDialogOpen = value;
				RaisePropertyChanged("IsRootDialogOpen");
			}
		}

		public int ViewStateIndex
		{
			get
			{
				return (int)ApplicationStates.ViewState;
			}
			set
			{
				ApplicationStates.ViewState = (ViewState)value;
				RaisePropertyChanged((Expression<Func<int>>)(() => ViewStateIndex));
			}
		}

		public ViewState ViewState
		{
			get
			{
				return ApplicationStates.ViewState;
			}
			set
			{
				ApplicationStates.ViewState = value;
				RaisePropertyChanged((Expression<Func<ViewState>>)(() => ViewState));
				RaisePropertyChanged((Expression<Func<int>>)(() => ViewStateIndex));
			}
		}

		public MainWindowViewModel()
		{
			Instance = this;
			SettingsViewModel = new SettingsViewModel();
			ConnectionStateViewModel = new ConnectionStateViewModel();
			UserStateViewModel = new UserStateViewModel(ConnectionStateViewModel);
			GoToWebCommand = new RelayCommand<string>(GoToWeb);
			GoToUSBInstructionCommand = new RelayCommand(GoToUSBInstruction);
			GoToWiFiInstructionCommand = new RelayCommand(GoToWiFiInstruction);
		}

		public void GoToWeb(string url)
		{
			AccountService.LaunchBrowser(url, false);
		}

		public void GoToUSBInstruction()
		{
			string text = "https://support.google.com/nexus/answer/2812516?hl=";
			List<System.Globalization.CultureInfo> supportedLanguages = App.GetSupportedLanguages();
			string twoLetterISOLanguageName = "en";
			foreach (System.Globalization.CultureInfo item in supportedLanguages)
			{
				if (LocalizeDictionary.Instance.Culture.TwoLetterISOLanguageName == item.TwoLetterISOLanguageName)
				{
					twoLetterISOLanguageName = item.TwoLetterISOLanguageName;
				}
			}
			text += twoLetterISOLanguageName;
			AccountService.LaunchBrowser(text, false);
		}

		public void GoToWiFiInstruction()
		{
			AccountService.LaunchBrowser("https://www.howtogeek.com/222249/whats-the-difference-between-2.4-ghz-and-5-ghz-wi-fi-and-which-should-you-use/", false);
		}

		public static void CloseRootDialogIfExists()
		{
			Instance.IsRootDialogOpen = false;
		}
	}
}
