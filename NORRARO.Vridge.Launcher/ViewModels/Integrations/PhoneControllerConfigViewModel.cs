/*
 * Adds a phone-controller entry to the integration list, using localized name and description keys
 * and starting inactive. Its save, cancel, start and stop overrides do nothing, and
 * GetNewViewModel only returns a new instance.
 */
namespace NORRARO.Vridge.Launcher.ViewModels.Integrations
{
    public class PhoneControllerConfigViewModel : IntegrationConfigViewModel
    {
        public PhoneControllerConfigViewModel()
        {
            Name = "IntegrationNamePhoneController";
            Description = "IntegrationDescriptionPhoneController";
            InstructionsLink = "https://go.vendor.example/phone-controller-instructions";
            // Always starts inactive; unlike the gamepad view model, it reads no stored setting.
            IsActive = false;
        }

        public override void CancelSettings()
        {
        }

        public override IntegrationConfigViewModel GetNewViewModel()
        {
            return new PhoneControllerConfigViewModel();
        }

        public override void SaveSettings()
        {
        }

        public override void StartIntegration()
        {
        }

        public override void StopIntegration()
        {
        }
    }
}
