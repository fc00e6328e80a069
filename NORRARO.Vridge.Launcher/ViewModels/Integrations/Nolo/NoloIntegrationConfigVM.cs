/*
 * Backs the Nolo settings dialog: each bindable property reads and writes straight through to the
 * NoloSettings object the view model was built with, then raises its change notice. When built for
 * live editing, most setters also queue a save of that object into the global remote settings.
 * NoloIntegration builds it with a copy of the current settings for its dialog, or the current
 * object itself when live. On a confirmed dialog, NoloIntegration saves Model itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalaSoft.MvvmLight;
using NORRARO.Vridge.Launcher.Model.Integrations;
using NORRARO.Vridge.Launcher.Utilities;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Mobile;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Mobile;

namespace NORRARO.Vridge.Launcher.ViewModels.Integrations.Nolo
{
    public class NoloIntegrationConfigVM : ViewModelBase
    {

        private readonly bool shouldUpdateLive;

        public NoloIntegrationVM NoloIntegrationViewModel { get; set; }

        /// <summary>
        /// Every NoloThrowMode value in declaration order, offered as the choices for
        /// SelectedThrowMode.
        /// </summary>
        public List<NoloThrowMode> AvailableThrowModes { get; private set; } = Enum.GetValues(typeof(NoloThrowMode)).Cast<NoloThrowMode>().ToList();

        public NoloIntegrationConfigVM(NoloSettings model, bool shouldUpdateLive)
        {
            this.Model = model;
            this.shouldUpdateLive = shouldUpdateLive;

            NoloIntegrationViewModel = new NoloIntegrationVM(new NoloIntegration());

        }

        public NoloSettings Model { get; }

        public NoloThrowMode SelectedThrowMode
        {
            get
            {
                // First throws InvalidOperationException if Model.ThrowMode holds a number that is
                // not a defined member, because the list only contains values from Enum.GetValues.
                return AvailableThrowModes.First(x => x == Model.ThrowMode);
            }
            set
            {
                Model.ThrowMode = value;

                RaisePropertyChanged(nameof(SelectedThrowMode));
                UpdateLiveSettingsWithDebounce();
            }
        }

        public int FilterWindowSize
        {
            get => Model.NoloFilterWindowSizeInFrames;
            set
            {
                Model.NoloFilterWindowSizeInFrames = value;
                RaisePropertyChanged(nameof(FilterWindowSize));
                UpdateLiveSettingsWithDebounce();
            }
        }

        public bool IsHapticEnabled
        {
            get => Model.IsHapticEnabled;
            set
            {
                Model.IsHapticEnabled = value;
                RaisePropertyChanged(nameof(IsHapticEnabled));
            }
        }

        public bool IsNoloRotationalTrackingEnabled
        {
            get => Model.UseNoloRotationalTracking;
            set
            {
                Model.UseNoloRotationalTracking = value;
                RaisePropertyChanged(nameof(IsNoloRotationalTrackingEnabled));
                UpdateLiveSettingsWithDebounce();
            }
        }

        public bool IsInTopdownMode
        {
            get => Model.IsInTopdownMode;
            set
            {
                Model.IsInTopdownMode = value;
                RaisePropertyChanged(nameof(IsInTopdownMode));
                UpdateLiveSettingsWithDebounce();
            }
        }

        /// <summary>
        /// Called by every setter except IsHapticEnabled, always after the model has already been
        /// changed.
        /// </summary>
        private void UpdateLiveSettingsWithDebounce()
        {
            // Without the live flag nothing is written here, and the save is left to the dialog's
            // closing handler.
            if (!shouldUpdateLive) return;

            ((Action<object>)(_ =>
            {
                // Stores the whole Model object back into the global settings before saving,
                // inside an Action that is passed through Debounce with 1000 and invoked with
                // null.
                VridgeSettings.Current.RemoteSettings.NoloSettings = Model;
                VridgeSettings.Save(null);
            })).Debounce(1000).Invoke(null);
        }

    }
}
