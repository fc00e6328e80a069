/*
 * The Nolo card in the newer integration style: it shows the Nolo settings' enabled flag; start
 * and stop go to the NoloIntegration model.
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
