/*
 * Exposes a command that takes a provider string and passes it unchanged to
 * RPCHost.Instance.RequestSocialLogin.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using NORRARO.Vridge.Launcher.Services;

namespace NORRARO.Vridge.Launcher.ViewModels
{
    public partial class UserStateViewModel : ViewModelBase
    {
        public RelayCommand<string> SocialLogin { get; }

        private void ExecuteSocialLogin(string provider)
        {
            RPCHost.Instance.RequestSocialLogin(provider);
        }
    }
}
