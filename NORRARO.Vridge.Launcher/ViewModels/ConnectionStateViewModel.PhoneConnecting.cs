/*
 * Adds a phone-connecting flag to the connection state view-model, which raises a change
 * notification on every assignment, even when the value is unchanged.
 */
using GalaSoft.MvvmLight;

namespace NORRARO.Vridge.Launcher.ViewModels
{
    public partial class ConnectionStateViewModel : ViewModelBase
    {
        private bool isPhoneConnecting;
        public bool IsPhoneConnecting
        {
            get => isPhoneConnecting;
            set
            {
                isPhoneConnecting = value;
                RaisePropertyChanged(() => IsPhoneConnecting);
            }
        }
    }
}
