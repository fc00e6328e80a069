/*
 * Temporarily turns off error correction when frames keep getting lost even at high ECC. Reports
 * are ignored when a fixed ECC is configured or the current ECC is below 80% of the maximum.
 * Otherwise losses are grouped into 2-second intervals, and more than five failing intervals in a
 * row start a break during which IsBreakerTriggered is true.
 */
using System.Diagnostics;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using NORRARO.Vridge.SharedUtils.Settings;

namespace NORRARO.Vridge.Transmission.Utils
{
    class EccBreaker
    {
        private const int FailingIntervalsToGiveUpTemporarily = 5;
        private const double IntervalLengthSec = 2; // 2 sec
        readonly Stopwatch frameDropTimer = Stopwatch.StartNew();

        readonly Stopwatch eccBreakTimer = new Stopwatch();
        /// <summary>
        /// Tripled on each trigger before the break starts, so this instance's breaks last 30, 90,
        /// 270 seconds and so on.
        /// </summary>
        int breakLengthSec =    10;
        bool hadFailureSinceLastCheck;
        int consecutiveFailures = 0;

        public bool IsBreakerTriggered => eccBreakTimer.IsRunning;

        public void ReportFrameTransport(bool wasReceived, float currentEcc)
        {
            if (VridgeSettings.Current.VideoEccFixedPercent != null)
                return;

            // E.g. with a 30% maximum, reports below 24% are ignored.
            if (currentEcc < 0.8f * VridgeSettings.Current.VideoEccMaxPercent)
                return;

            if (IsBreakerTriggered)
            {
                UpdateBreaker();
                return;
            }

            if (!wasReceived)
                hadFailureSinceLastCheck = true;

            // An interval closes only when a report arrives, so it can run longer than 2 seconds.
            if (frameDropTimer.Elapsed.TotalSeconds > IntervalLengthSec)
            {
                if (hadFailureSinceLastCheck)
                    consecutiveFailures++;
                else
                    consecutiveFailures = 0;

                frameDropTimer.Restart();
                hadFailureSinceLastCheck = false;
            }

            if (consecutiveFailures > FailingIntervalsToGiveUpTemporarily)
                TriggerBreaker();
        }

        private void UpdateBreaker()
        {
            // A break ends only when a qualifying report arrives after it expired; the report
            // after that is counted normally.
            if (eccBreakTimer.Elapsed.TotalSeconds > breakLengthSec)
                eccBreakTimer.Reset();
        }

        private void TriggerBreaker()
        {
            eccBreakTimer.Start();
            breakLengthSec *= 3;
            SharedLogger.Warn($"Consecutive ECC failure, disabling ECC for {breakLengthSec} sec.");
            hadFailureSinceLastCheck = false;
            consecutiveFailures = 0;
            DiagnosticHelper.Insights.OnEccBreaker(breakLengthSec);
        }
    }
}
