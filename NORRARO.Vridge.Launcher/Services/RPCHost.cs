/*
 * Social login: the user signs in with the provider on the account web site, opened in the browser.
 */
using System;
using NORRARO.Vridge.Launcher.Services.Account;

namespace NORRARO.Vridge.Launcher.Services
{
    public class RPCHost
    {
        public static RPCHost Instance { get; } = new RPCHost();

        public void RequestSocialLogin(string provider)
        {
            AccountService.LaunchBrowser("https://vendor.example/account/login?provider=" + Uri.EscapeDataString(provider), false);
        }
    }
}
