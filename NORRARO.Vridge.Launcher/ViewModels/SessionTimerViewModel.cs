/*
 * Drives the trial time bar during a stream: a Render-priority DispatcherTimer ticks every 200 ms
 * and, unless the session is suspended or the account is unlimited, subtracts 200 ms from the
 * remaining value, never going below zero. RefreshTimerTime resets the value from the account's
 * premium data each time the timer starts or stops.
 */
using System;
using GalaSoft.MvvmLight;
using NORRARO.Vridge.Launcher.Services.Account;
using NORRARO.Vridge.Launcher.Utilities;

namespace NORRARO.Vridge.Launcher.ViewModels
{
    public partial class SessionTimerViewModel : ViewModelBase
    {
        #region Constructors

        public SessionTimerViewModel()
        {
            // Replaces the timer made by the field initializer with one at Render priority, so the
            // bar updates at drawing priority.
            timer          = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
            timer.Tick     += timerTick;
            timer.Interval =  new TimeSpan(0, 0, 0, 0, refreshInterval);
        }

        #endregion

        #region Private Fields

        private const int refreshInterval = 200;
        private readonly System.Windows.Threading.DispatcherTimer timer = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// This initial value is overwritten by the first RefreshTimerTime call.
        /// </summary>
        private double currentTimeValue = AccountService.PremiumData.VridgeTrialLengthMs;

        #endregion

        #region Public Fields

        public bool IsSuspended { get; set; }

        public double CurrentTimeValue
        {
            get => currentTimeValue;
            set
            {
                currentTimeValue = value;
                RaisePropertyChanged("CurrentTimeValue");
            }
        }

        public int TrialTimeInMinutes => AccountService.PremiumData.VridgeTrialLengthGuestMs.MsToMin();

        /// <summary>
        /// The bar's full range is three times the guest trial length: a 600000 ms guest trial
        /// gives a maximum of 1800000.
        /// </summary>
        public double MaxTopBarValue => AccountService.PremiumData.VridgeTrialLengthGuestMs * 3;

        #endregion

        #region Methods

        public void RefreshTimerTime()
        {
            double lastThird = MaxTopBarValue / 3;
            // With that example, a limited account starts at 1800000 - 600000 = 1200000, while an
            // unlimited account fills the bar at 1800000.
            CurrentTimeValue = AccountService.PremiumData.VridgeUnlimited ? MaxTopBarValue : MaxTopBarValue - lastThird;
            RaisePropertyChanged(() => MaxTopBarValue);
            RaisePropertyChanged(() => TrialTimeInMinutes);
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
            if (IsSuspended) return;
            if (AccountService.PremiumData.VridgeUnlimited == false)
            {
                // Each tick removes one interval, so 1200000 reaches zero after 6000 ticks.
                CurrentTimeValue -= refreshInterval;
                if (CurrentTimeValue < 0) CurrentTimeValue = 0;
            }
        }

        #endregion
    }
}
