/*
 * Describes the Nolo add-on as an Integration. Toggling it saves the enabled flag at once. Its
 * config dialog edits a copy of the current settings through a NoloIntegrationConfigVM, and those
 * edits are written back and saved only when the dialog closes with a true parameter.
 */
using GalaSoft.MvvmLight;
using MaterialDesignThemes.Wpf;
using Newtonsoft.Json;
using NORRARO.Vridge.Launcher.ViewModels.Integrations.Nolo;
using NORRARO.Vridge.Launcher.Views.Modal.StaticSettingsViews.Integrations;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Mobile;

namespace NORRARO.Vridge.Launcher.Model.Integrations
{

    public class NoloIntegration : Integration
    {
        public override string Name => "NoloWirelessIntegrationName";
        public override string InstructionsLink => "http://go.example/integration-nolowireless";

        /// <summary>
        /// Kept between LaunchConfig and the closing handler so the handler can reach the edited
        /// Model.
        /// </summary>
        NoloIntegrationConfigVM lastOpenedConfigViewModel;

        public NoloIntegration()
        {
            ActiveChanged += (sender, isActive) =>
            {
                VridgeSettings.Current.RemoteSettings.NoloSettings.IsEnabled = isActive;
                VridgeSettings.Save(null);
            };
        }

        public override async void LaunchConfig()
        {
            var view = new NoloWirelessSettingsView();

            lastOpenedConfigViewModel = (NoloIntegrationConfigVM)GetSettingsDataContext(false);
            view.DataContext = lastOpenedConfigViewModel;

            await DialogHost.Show(view, "rootDialog", SettingsClosedEventHandler);
        }

        void SettingsClosedEventHandler(object sender, DialogClosingEventArgs eventArgs)
        {
            // A dialog closed without a result saves nothing. Any non-bool parameter would make
            // the cast below throw.
            if (eventArgs.Parameter == null)
                return;

            if ((bool)eventArgs.Parameter)
            {
                VridgeSettings.Current.RemoteSettings.NoloSettings = lastOpenedConfigViewModel.Model;

                lastOpenedConfigViewModel = null;

                VridgeSettings.Save(null);
            }
        }

        public override ViewModelBase GetSettingsDataContext(bool asLiveSettingsVM)
        {
            // The dialog edits a copy, which the closing handler stores only on a confirmed close;
            // the live view model edits the current settings object itself.
            var settings = VridgeSettings.Current.RemoteSettings.NoloSettings;
            return new NoloIntegrationConfigVM(asLiveSettingsVM ? settings : JsonConvert.DeserializeObject<NoloSettings>(JsonConvert.SerializeObject(settings)), asLiveSettingsVM);
        }

        public override void StartIntegration() { }
        public override void StopIntegration() { }
    }
}
