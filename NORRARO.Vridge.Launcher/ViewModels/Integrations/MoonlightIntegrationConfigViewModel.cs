/*
 * Integration for the third-party streaming client whose on/off state lives in the MoonlightMode
 * setting. Toggling IsActive saves that setting at once. A string message from the service turns
 * the integration off, stops streaming and tells the user.
 */
using System;
using NORRARO.Vridge.Launcher.Global;
using NORRARO.Vridge.Launcher.Services;
using NORRARO.Vridge.Launcher.Services.Account;
using NORRARO.Vridge.Launcher.Utilities;
using NORRARO.Vridge.SharedUtils.Settings;

namespace NORRARO.Vridge.Launcher.ViewModels.Integrations
{
    public class MoonlightIntegrationConfigViewModel : IntegrationConfigViewModel
    {
        private readonly EventHandler<string> messageHandler;

        public MoonlightIntegrationConfigViewModel()
        {
            Name = "IntegrationNameMoonlight";
            Description = "IntegrationDescriptionMoonlight";
            InstructionsLink = "http://go.launcher.example/integration-moonlight";
            // Set before ActiveChanged gets its handler, so loading the stored value does not
            // write it back.
            IsActive = VridgeSettings.Current.MoonlightMode;

            ActiveChanged += (sender, active) =>
            {
                VridgeSettings.Current.MoonlightMode = active;
                VridgeSettings.Save();
            };

            // Subscribed while the integration runs (StartIntegration to StopIntegration), so an
            // instance made through GetNewViewModel and dropped is neither held nor reacts.
            messageHandler = (sender, msg) =>
            {
                if (msg == "PleaseDisableMoonlight")
                {
                    Logger.Info("Disabling Moonlight per IPC request.");
                    // Setting IsActive here also saves MoonlightMode as false through the
                    // ActiveChanged handler.
                    IsActive = false;
                    VridgeService.Instance.StopStreaming();
                    CyvovexMessageBox.Show("Error".Localized(), "MoonlightGearVrNotCompatible".Localized());
                }
            };
        }

        public override IntegrationConfigViewModel GetNewViewModel()
        {
            return new MoonlightIntegrationConfigViewModel();
        }

        /// <summary>
        /// Empty because the only stored value is saved as soon as IsActive changes.
        /// </summary>
        public override void SaveSettings()
        {
        }

        public override void CancelSettings()
        {
        }

        public override void StartIntegration()
        {
            if (IsActive)
            {
                //we start the integration only if the config is set to active
                VridgeService.Instance.Messenger.StringEvent -= messageHandler;
                VridgeService.Instance.Messenger.StringEvent += messageHandler;
                VridgeService.Instance.SetMoonlight(true);
                VridgeService.Instance.SuspendStatusChecks(5000);
            }
        }

        public override void StopIntegration()
        {
            // Unlike StartIntegration, this turns the mode off whatever IsActive is.
            VridgeService.Instance.Messenger.StringEvent -= messageHandler;
            VridgeService.Instance.SetMoonlight(false);
            VridgeService.Instance.SuspendStatusChecks(3000);
        }
    }
}
