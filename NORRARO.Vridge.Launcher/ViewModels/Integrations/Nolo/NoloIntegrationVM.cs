/*
 * Adapts a NoloIntegration to the shared IntegrationViewModel base, with null as its second
 * argument.
 */
namespace NORRARO.Vridge.Launcher.ViewModels.Integrations.Nolo
{
    public class NoloIntegrationVM : IntegrationViewModel
    {
        public NoloIntegrationVM(Model.Integrations.NoloIntegration integration) : base(integration, null)
        {
        }
    }
}
