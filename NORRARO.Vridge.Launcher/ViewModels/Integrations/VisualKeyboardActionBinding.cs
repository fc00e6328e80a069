/*
 * Holds one key or mouse button assignment so the binding screen can observe it. Each change raises
 * a change notification and asks the owning mouse-keyboard view model to schedule a live save.
 */
using System.Windows.Forms;
using GalaSoft.MvvmLight;

namespace NORRARO.Vridge.Launcher.ViewModels.Integrations
{
    public class VisualKeyboardActionBinding : ViewModelBase
    {
        private readonly MouseKeyboardConfigViewModel viewModel;
        private Keys keyBinding;
        private MouseButtons mouseBinding;

        public VisualKeyboardActionBinding(MouseKeyboardConfigViewModel viewModel)
        {
            this.viewModel = viewModel;
        }

        public Keys KeyBinding
        {
            get => keyBinding;
            set
            {
                keyBinding = value;
                RaisePropertyChanged(() => KeyBinding);
                viewModel.UpdateLiveSettingsWithDebounce();
            }
        }

        public MouseButtons MouseBinding
        {
            get => mouseBinding;
            set
            {
                mouseBinding = value;
                RaisePropertyChanged(() => MouseBinding);
                viewModel.UpdateLiveSettingsWithDebounce();
            }
        }
    }
}
