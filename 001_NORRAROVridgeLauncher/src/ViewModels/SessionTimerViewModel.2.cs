using System;
using System.Windows.Threading;
using GalaSoft.MvvmLight;
using NORRARO.Vridge.Launcher.Global;
using NORRARO.Vridge.Launcher.Services.Account;
using NORRARO.Vridge.Launcher.Utilities;
using NORRARO.Vridge.SharedUtils;

namespace NORRARO.Vridge.Launcher.ViewModels
{
    public class SessionTimerViewModel : ViewModelBase
    {
        private const int refreshInterval = 200;
        private readonly DispatcherTimer timer = new DispatcherTimer();
        private double currentTimeValue = AccountService.PremiumData.VridgeTrialLengthMs;


        public SessionTimerViewModel()
        {
            timer = new DispatcherTimer(DispatcherPriority.Render);
            timer.Tick += timerTick;
            //Refresh timer every fifth of a second
            timer.Interval = new TimeSpan(0, 0, 0, 0, refreshInterval);
        }

        #region MainProperties
        public double CurrentTimeValue {
            get => currentTimeValue;
            set
            {
                currentTimeValue = value;
                RaisePropertyChanged(nameof(CurrentTimeValue));
            }
        }

        public int BaseTrialTimeInMinutes => AccountService.PremiumData.VridgeTrialLengthGuestMs.MsToMin();

        public int TrialExtensionTimeInMinutes => AccountService.PremiumData.VridgeTrialLengthGuestMs.MsToMin();

        public double MaxTopBarValue => AccountService.PremiumData.VridgeTrialLengthGuestMs * 3;
        #endregion

        #region Helper methods
        public void RefreshTimerTime()
        {
            if (AccountService.HasAccount)
            {
                if (AccountService.PremiumData.VridgeUnlimited)
                    CurrentTimeValue = MaxTopBarValue;
                else
                    CurrentTimeValue = (BaseTrialTimeInMinutes + TrialExtensionTimeInMinutes).MinToMs();
            }
            else
                CurrentTimeValue = AccountService.PremiumData.VridgeTrialLengthGuestMs;

            //Update top bar values. Should not do heavy calculations elsewhere.
            RaisePropertyChanged(() => MaxTopBarValue);
            RaisePropertyChanged(() => BaseTrialTimeInMinutes);
            RaisePropertyChanged(() => TrialExtensionTimeInMinutes);

        }

        public void StartSessionTimer()
        {
            RefreshTimerTime();
            timer.Start();
        }

        public void StopSessionTimer()
        {
            RefreshTimerTime();
            timer.Stop();
        }

        private void timerTick(object sender, EventArgs e)
        {
            if (!AccountService.PremiumData.VridgeUnlimited)
            {
                // Remove the 200ms that have elapsed.
                CurrentTimeValue -= refreshInterval;
                if (CurrentTimeValue < 0)
                {
                    CurrentTimeValue = 0;
                }
            }
        }
        #endregion
    }
}
