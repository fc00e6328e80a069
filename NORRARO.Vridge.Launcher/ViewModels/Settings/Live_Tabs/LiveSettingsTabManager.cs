/*
 * Builds the tab list for the live settings panel and decides which fixed tabs are active.
 * RefreshLiveSettingsTabs drives everything on the UI thread: it reloads settings, recreates the
 * fixed tab view models, picks a mode with GoToState, then has ReloadSettingsTabs fill
 * SettingsTabs. ReloadSettingsTabs adds the mode's tabs, then the game-warp tab, then one tab per
 * active integration with a live config. ShowSettingsCategories reads the mode and integration
 * count stored by the last refresh.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using GalaSoft.MvvmLight;
using NORRARO.Vridge.Launcher.Enums;
using NORRARO.Vridge.Launcher.ViewModels.SettingsVM;
using NORRARO.Vridge.Launcher.Views.Modal.LiveSettingsViews;
using NORRARO.Vridge.Launcher.Views.Modal.LiveSettingsViews.Integrations;
using NORRARO.Vridge.SharedUtils.Settings;

namespace NORRARO.Vridge.Launcher.ViewModels.Settings.Live_Tabs
{
    public class LiveSettingsTabManager : ViewModelBase
    {
        /// <summary>
        /// The manager only clears and refills this collection and never replaces it, so bindings
        /// keep the same instance.
        /// </summary>
        public ObservableCollection<SettingsTabViewModel> SettingsTabs { get; set; }
        private readonly ConnectionStateViewModel connectionStateViewModel;
        private readonly SettingsViewModel settingsViewModel;

        public LiveSettingsTabManager(ConnectionStateViewModel connectionStateViewModel, SettingsViewModel settingsViewModel)
        {
            this.connectionStateViewModel = connectionStateViewModel;
            this.settingsViewModel = settingsViewModel;
            SettingsTabs = new ObservableCollection<SettingsTabViewModel>();
        }

        private SettingsTabViewModel basicSettings;
        private SettingsTabViewModel advancedStreamSettings;
        private SettingsTabViewModel advancedEncoderSettings;
        private SettingsTabViewModel advancedTrackingSettings;
        private SettingsTabViewModel advancedVRSettings;
        private SettingsTabViewModel gamewarpSettings;

        /// <summary>
        /// Set by GoToState and read by ReloadSettingsTabs and ShowSettingsCategories, so GoToState
        /// must run before either.
        /// </summary>
        private LiveSettingsMode currentState;

        // Tracking number of active integrations
        private int activeIntegrationsNumber;

        /// <summary>
        /// Whether this mode should display Live Settings Categories (if I should show Integration and GameWarp when available)
        /// </summary>
        public bool ShowSettingsCategories
        {
            // Only BASIC or MOONLIGHT with no active integrations can give false, and then the
            // result follows game-warp play. For example, BASIC with zero integrations and no game
            // warp gives false, while one active integration gives true. The count comes from the
            // last ReloadSettingsTabs, and no change notification is raised for this property.
            get
            {
                // For Basic and Moonlight mode, only count Show Categories if I have no active integrations
                if (currentState == LiveSettingsMode.BASIC || currentState == LiveSettingsMode.MOONLIGHT)
                {
                    if (activeIntegrationsNumber == 0)
                    {
                        return connectionStateViewModel.IsPlayingWithGameWarp;
                    }
                }

                return true;
            }
        }

        private SettingsTabViewModel selectedTab;

        public SettingsTabViewModel SelectedTab
        {
            get => selectedTab;
            // Notifies on every set, even when the same tab is assigned again.
            set { selectedTab = value; RaisePropertyChanged(() => SelectedTab); }
        }

        public void RefreshLiveSettingsTabs()
        {
            // Invoke runs the whole rebuild synchronously on the UI thread, where the WPF settings
            // controls below must be created; the caller waits until it ends.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Settings are loaded before the views are built so the new tabs show current
                // values.
                settingsViewModel.LoadEverything();

                basicSettings = new SettingsTabViewModel("LiveSettingsOptionBasicLabel",
                   new BasicLiveSettings() { DataContext = MainWindowViewModel.Instance });

                advancedStreamSettings = new SettingsTabViewModel("LiveSettingsOptionAdvancedStreamLabel",
                   new AdvancedStreamLiveSettings() { DataContext = MainWindowViewModel.Instance });

                advancedEncoderSettings = new SettingsTabViewModel("LiveSettingsOptionAdvancedEncoderLabel",
                   new AdvancedEncoderLiveSettings() { DataContext = MainWindowViewModel.Instance });

                advancedTrackingSettings = new SettingsTabViewModel("LiveSettingsOptionAdvancedTrackingLabel",
                   new AdvancedTrackingLiveSettings() { DataContext = MainWindowViewModel.Instance });

                advancedVRSettings = new SettingsTabViewModel("LiveSettingsOptionAdvancedVRLabel",
                   new AdvancedVRLiveSettings() { DataContext = MainWindowViewModel.Instance });

                // The game-warp tab takes its title and data context from the game-warp config
                // instead of a label key, and it is built even when game warp is not in use.
                gamewarpSettings = new SettingsTabViewModel(connectionStateViewModel.GameWarpConfig.Name,
                   new GameWarpLiveSettings() { DataContext = connectionStateViewModel.GameWarpConfig });

                // An active MOONLIGHT integration takes priority over the advanced-mode flag; the
                // null check lets the refresh go on when that integration is absent.
                if (connectionStateViewModel.MoonlightIntegration != null && connectionStateViewModel.MoonlightIntegration.IsActive)
                {
                    GoToState(LiveSettingsMode.MOONLIGHT);
                }
                else
                {
                    GoToState(settingsViewModel.IsAdvancedModeActive ? LiveSettingsMode.ADVANCED : LiveSettingsMode.BASIC);
                }

                // Must follow GoToState, because which tabs are added depends on currentState.
                ReloadSettingsTabs();
            });
        }

        /// <summary>
        /// Only the basic tab and the four advanced tabs get IsActive here; the game-warp tab and
        /// integration tabs keep the false set by their constructor.
        /// </summary>
        private void GoToState(LiveSettingsMode newMode)
        {
            currentState = newMode;
            switch (newMode)
            {
                case LiveSettingsMode.BASIC:
                    basicSettings.IsActive = true;

                    advancedStreamSettings.IsActive = false;
                    advancedEncoderSettings.IsActive = false;
                    advancedTrackingSettings.IsActive = false;
                    advancedVRSettings.IsActive = false;
                    break;
                case LiveSettingsMode.ADVANCED:
                    basicSettings.IsActive = false;

                    advancedStreamSettings.IsActive = true;
                    advancedEncoderSettings.IsActive = true;
                    advancedTrackingSettings.IsActive = true;
                    advancedVRSettings.IsActive = true;
                    break;

                case LiveSettingsMode.MOONLIGHT:
                    basicSettings.IsActive = false;

                    advancedStreamSettings.IsActive = false;
                    advancedEncoderSettings.IsActive = false;
                    advancedTrackingSettings.IsActive = false;
                    advancedVRSettings.IsActive = false;
                    break;
                default: return;
            }
        }

        private void ReloadSettingsTabs()
        {
            // Final order is the mode tabs, then the game-warp tab, then integrations in
            // IntegrationsList order; the first entry becomes the selected tab.
            SettingsTabs.Clear();

            switch (currentState)
            {
                case LiveSettingsMode.BASIC:
                    SettingsTabs.Add(basicSettings);
                    break;
                case LiveSettingsMode.ADVANCED:
                    SettingsTabs.Add(advancedStreamSettings);
                    SettingsTabs.Add(advancedEncoderSettings);
                    SettingsTabs.Add(advancedTrackingSettings);
                    SettingsTabs.Add(advancedVRSettings);
                    break;
                case LiveSettingsMode.MOONLIGHT: // nothing else is visible, Integrations must show on this mode
                    break;
            }

            if (connectionStateViewModel.IsPlayingWithGameWarp)
                SettingsTabs.Add(gamewarpSettings);

            // Reset before counting so a refresh never adds to the previous total; for example,
            // two integrations that are active with a live config give 2.
            activeIntegrationsNumber = 0;
            foreach (var integration in MainWindowViewModel.Instance.ConnectionStateViewModel.IntegrationsList)
            {
                if (integration.HasLiveConfig && integration.IsActive)
                {
                    // A new tab wrapper is made for each such integration on every reload, titled
                    // with its configuration's Name.
                    SettingsTabs.Add(new SettingsTabViewModel(integration.ConfigurationViewModel.Name, integration.GetLiveSettingsView()));
                    activeIntegrationsNumber++;
                }
            }

            // First throws InvalidOperationException on an empty list; BASIC and ADVANCED always
            // add at least one tab, while MOONLIGHT depends on a game-warp or integration tab
            // being present.
            SelectedTab = SettingsTabs.First();
        }

        [Conditional("DEBUG")]
        private static void HandleUnknownMode(LiveSettingsMode newMode)
        {
            throw new ArgumentException("Unrecognized mode: " + newMode);
        }
    }
}
