/*
 * Backs one integration card in the launcher in one of two modes: wrapping an Integration model,
 * or wrapping a config view-model with optional static and live settings views and a card action.
 * Most properties read from the Integration when it is set and fall back to the config view-model
 * otherwise, so the card binds the same way in both modes. Start and stop act only on an active
 * card, go to whichever backing object exists, and catch any exception. The static settings view
 * opens in the dialog host named rootDialog, and its close result decides between saving and
 * cancelling the settings.
 */
using System;
using System.Windows.Controls;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NORRARO.Vridge.Launcher.Global;
using NORRARO.Vridge.Launcher.Model;
using NORRARO.Vridge.Launcher.ViewModels.Integrations;
using MaterialDesignThemes.Wpf;
using WPFLocalizeExtension.Engine;
using Task = System.Threading.Tasks.Task;
using static NORRARO.Vridge.Launcher.Global.ApplicationStates;
using static NORRARO.Vridge.Launcher.Global.Toastr;

namespace NORRARO.Vridge.Launcher.ViewModels
{
    public class IntegrationViewModel : ViewModelBase
    {
        /// <summary>
        /// The first constructor sets this; the second leaves it null, which makes the properties
        /// below fall back to ConfigurationViewModel.
        /// </summary>
        protected Integration Integration;
        private readonly UserControl staticSettingsView;
        private readonly UserControl liveSettingsView;
        /// <summary>
        /// The second constructor sets this to true only when an action was given; DisplayUseButton
        /// can change it later.
        /// </summary>
        private bool isUseButtonShown;

        /// <summary>
        /// Wraps an Integration model; both commands call straight into it, and the config
        /// view-model may be left null.
        /// </summary>
        public IntegrationViewModel(Integration integration, IntegrationConfigViewModel configurationViewModel = null)
        {
            Integration = integration;
            ConfigurationViewModel = configurationViewModel;

            LaunchInstructionsCommand = new RelayCommand(() =>
            {
                Integration.LaunchInstructions();
            });

            LaunchConfigCommand = new RelayCommand(() =>
            {
                Integration.LaunchConfig();
            });
        }

        /// <summary>
        /// A card of the newer integrations: the config view-model is the data of both settings
        /// views (the static one opens in the root dialog, the live one is a tab while streaming);
        /// the card's button runs the action and is shown while there is one.
        /// </summary>
        public IntegrationViewModel(IntegrationConfigViewModel configurationViewModel, bool hasLiveConfig, string thumbnailUri,
            UserControl staticSettingsView, UserControl liveSettingsView, Action action, string actionLabel)
        {
            ConfigurationViewModel = configurationViewModel;
            HasLiveConfig = hasLiveConfig;
            ThumbnailUri = thumbnailUri;
            ActionLabel = actionLabel;
            this.staticSettingsView = staticSettingsView;
            this.liveSettingsView = liveSettingsView;
            // Either view may be null; a null static view makes HasConfig false and makes
            // LaunchStaticConfig return without opening anything.
            if (staticSettingsView != null) staticSettingsView.DataContext = configurationViewModel;
            if (liveSettingsView != null) liveSettingsView.DataContext = configurationViewModel;
            isUseButtonShown = action != null;
            // The null-conditional call makes the command do nothing when no action was given.
            ActionCommand = new RelayCommand(() => action?.Invoke());
            LaunchInstructionsCommand = new RelayCommand(configurationViewModel.LaunchInstructions);
            LaunchConfigCommand = new RelayCommand(LaunchStaticConfig);
            // Refreshes bindings on IsActive when the config view-model's activity changes; the
            // event's value is ignored and read again through the getter.
            configurationViewModel.ActiveChanged += (sender, active) => RaisePropertyChanged(() => IsActive);
        }
       
        #region MainProperties
        public bool IsActive {
            // Example: after the first constructor this reads Integration.IsActive; after the
            // second, Integration is null, so it reads ConfigurationViewModel.IsActive.
            get => Integration?.IsActive ?? ConfigurationViewModel.IsActive;
            set
            {
                if (Integration != null) Integration.IsActive = value;
                else ConfigurationViewModel.IsActive = value;
                RaisePropertyChanged(() => IsActive);
            }
        }

        public bool HasConfig
        {
            // Without an Integration, a card has config exactly when a static settings view was
            // supplied.
            get => Integration?.HasConfig ?? staticSettingsView != null;
            set
            {
                Integration.HasConfig = value;
                RaisePropertyChanged(() => HasConfig);
            }
        }

        public string Name => Integration?.Name ?? ConfigurationViewModel.Name;

        public string InstructionsLink => Integration?.InstructionsLink ?? ConfigurationViewModel.InstructionsLink;

        public IntegrationConfigViewModel ConfigurationViewModel { get; }
        public bool HasLiveConfig { get; }
        public string ThumbnailUri { get; }
        public string ActionLabel { get; }
        public RelayCommand ActionCommand { get; }

        public bool IsUseButtonShown
        {
            get => isUseButtonShown;
            private set
            {
                isUseButtonShown = value;
                RaisePropertyChanged(() => IsUseButtonShown);
            }
        }

        public RelayCommand LaunchConfigCommand { get; }

        public RelayCommand LaunchInstructionsCommand { get; }
        #endregion

        #region ControlMethods
        public void StartIntegration()
        {
            try
            {
                // Nothing happens for an inactive card; an active one starts through the
                // Integration if there is one, otherwise through the config view-model.
                if (IsActive && Integration != null)
                    Integration.StartIntegration();
                else if (IsActive)
                    ConfigurationViewModel.StartIntegration();
            }
            catch (Exception ex)
            {
                // Failures are not rethrown: they are logged and shown as a localized error toast
                // prefixed with the card name.
                Logger.Error($"Can't start integration {Name}: {ex}");
                ShowMessage(Name +": " +  LocalizeDictionary.Instance.GetLocalizedObject("IntegrationFailed", null,
                    LocalizeDictionary.Instance.Culture).ToString(), MessageType.ERROR);
            }
        }
        public void StopIntegration()
        {
            try
            {
                if (IsActive && Integration != null)
                    Integration.StopIntegration();
                else if (IsActive)
                    ConfigurationViewModel.StopIntegration();
            }
            catch (Exception ex)
            {
                // Stop failures are only logged, with no toast.
                Logger.Error($"Can't stop integration {Name}: {ex}");
            }

        }

        public void DisplayUseButton(bool isShown)
        {
            IsUseButtonShown = isShown;
        }

        public UserControl GetLiveSettingsView()
        {
            // Null when the second constructor got no live view, and also null after the first
            // constructor, which never sets it.
            return liveSettingsView;
        }

        /// <summary>The static settings in the root dialog: saved when it closes with true, else cancelled.</summary>
        private async void LaunchStaticConfig()
        {
            // Returns without saving or cancelling when there is no static view.
            if (staticSettingsView == null)
                return;
            // Only a boolean true as the dialog's close result saves; closing with any other
            // value, including null, cancels.
            if (true.Equals(await DialogHost.Show(staticSettingsView, "rootDialog")))
                ConfigurationViewModel.SaveSettings();
            else
                ConfigurationViewModel.CancelSettings();
        }
        #endregion
    }
}
