/*
 * Holds one gamepad button assignment so the binding screen can observe it. Each change raises a
 * change notification and asks the owning gamepad view model to schedule a live save.
 */
using GalaSoft.MvvmLight;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;

namespace NORRARO.Vridge.Launcher.ViewModels.Integrations
{
    public class VisualXboxActionBinding : ViewModelBase
    {
        private XboxControllerConfigViewModel viewModel;
        private SharpDX.XInput.GamepadButtonFlags buttonBinding;

        public VisualXboxActionBinding(XboxControllerConfigViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        public SharpDX.XInput.GamepadButtonFlags ButtonBinding
        {
            get
            {
                return buttonBinding;
            }
            set
            {
                buttonBinding = value;
                RaisePropertyChanged(() => ButtonBinding);
                // The owner saves only when its ShouldUpdateLive is true, so assignments made
                // while it is false, such as in the owner's constructor, are not written.
                viewModel.UpdateLiveSettingsWithDebounce();
            }
        }
    }
}
