/*
 * A view model for one update channel, meant for a WPF view to bind to. The constructor fills
 * preset strings for the stable and beta channels and then starts a background fetch of that
 * channel's update info. The fetch runs on a worker thread, blocks on the web API call, and sends
 * the results back to the UI thread, where the version, patch notes and Android link are updated.
 * Each setter raises a change notification so the bound view refreshes.
 */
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

		/// <summary>
		/// Only stable and beta get preset strings. The custom channel just sets IsCustom, so its
		/// ChannelDescription stays null until something assigns it. The fetch starts last, after
		/// these values are in place.
		/// </summary>
		public UpdateChannelViewModel(UpdateChannel channelType)
		{
			ChannelName = channelType;
			IsActive = true;
			IsCustom = false;
			switch (channelType)
			{
			case UpdateChannel.ChannelStable:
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

		/// <summary>
		/// The placeholder text is set right away on the calling thread. Any exception from the
		/// fetch is caught and logged, so a failed request leaves the placeholder text showing. The
		/// returned DTO is used here only for logging.
		/// </summary>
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

		/// <summary>
		/// The custom channel sends its ChannelDescription as the custom name, and every other
		/// channel sends "0".
		/// </summary>
		public UpdateInfoDTO DownloadUpdateInfo()
		{
			string channel = ChannelName.AsUpdaterString();
			string customName = (ChannelName == UpdateChannel.ChannelCustom) ? ChannelDescription : "0";
			// For the custom channel, a null name or one shorter than two characters skips the API
			// call. It clears both fields and returns null. For example, a description of "x"
			// returns null here.
			if (channel == UpdaterConfigModel.CustomChannelName && (customName == null || customName.Length < 2))
			{
				PatchNotes = "";
				Version = "";
				return null;
			}
			// Reading Result blocks the current thread until the request completes. A failed task
			// throws here as an AggregateException.
			UpdateInfoDTO info = AccountService.API.Public.GetUpdaterInfo(channel, customName, "2.0.3.0").Result;
			// Invoke runs this on the UI thread and waits for it to finish. The fields are
			// therefore already updated when info is returned.
			Application.Current.Dispatcher.Invoke(delegate
			{
				Version = info.VersionString;
				PatchNotes = info.PatchNotes;
				// The first Android entry is used. A null MobileVersions list gives null here, so
				// the link and label are cleared. When an entry is found, only the link changes
				// and the label keeps its earlier value.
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
}
