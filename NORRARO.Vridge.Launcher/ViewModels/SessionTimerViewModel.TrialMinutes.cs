/*
 * Exposes trial lengths in minutes for binding; both properties convert the account's guest trial
 * length from milliseconds with MsToMin.
 */
using GalaSoft.MvvmLight;
using NORRARO.Vridge.Launcher.Services.Account;
using NORRARO.Vridge.Launcher.Utilities;

namespace NORRARO.Vridge.Launcher.ViewModels
{
    public partial class SessionTimerViewModel : ViewModelBase
    {
        #region MainProperties
        public int BaseTrialTimeInMinutes => AccountService.PremiumData.VridgeTrialLengthGuestMs.MsToMin();

        public int TrialExtensionTimeInMinutes => AccountService.PremiumData.VridgeTrialLengthGuestMs.MsToMin();
        #endregion
    }
}
