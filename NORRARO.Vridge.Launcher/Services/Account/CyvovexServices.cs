/*
 * The newer home of the premium-data event: it passes on each AccountService.PremiumDataUpdated.
 */
using System;

namespace NORRARO.Vridge.Launcher.Services.Account
{
    public class CyvovexServices
    {
        public static CyvovexServices Instance { get; } = new CyvovexServices();

        public event EventHandler<PremiumData> PremiumDataUpdated;

        private CyvovexServices()
        {
            AccountService.PremiumDataUpdated += (s, data) => PremiumDataUpdated?.Invoke(s, data);
        }
    }
}
