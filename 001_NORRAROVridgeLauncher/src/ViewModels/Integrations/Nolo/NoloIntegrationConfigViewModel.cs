/*
 * The Nolo card in the newer integration style: switching it on or off goes to the NoloIntegration
 * model, which writes the Nolo settings' enabled flag and saves them at once; start and stop go
 * to the model too.
 */
using NORRARO.Vridge.Launcher.Model.Integrations;
using NORRARO.Vridge.SharedUtils.Settings;

namespace NORRARO.Vridge.Launcher.ViewModels.Integrations.Nolo
{
    public class NoloIntegrationConfigViewModel : IntegrationConfigViewModel
    {
        private readonly NoloIntegration integration = new NoloIntegration();

        public NoloIntegrationConfigViewModel()
        {
            Name = integration.Name;
            InstructionsLink = integration.InstructionsLink;
            IsActive = VridgeSettings.Current.RemoteSettings.NoloSettings.IsEnabled;
            ActiveChanged += (sender, active) => integration.IsActive = active;
        }

        public override void SaveSettings()
        {
        }

        public override void CancelSettings()
        {
        }

        public override void StartIntegration() => integration.StartIntegration();

        public override void StopIntegration() => integration.StopIntegration();

        public override IntegrationConfigViewModel GetNewViewModel() => new NoloIntegrationConfigViewModel();
    }
}
