/*
 * Adapts the error-correction percentage to frame loss. After the first 180 reports, each received
 * frame lowers it by 0.001 and each lost one raises it by 1, clamped to the configured range. Each
 * report is also forwarded to an EccBreaker, and loss and ECC metrics are sent periodically.
 */
using SharpDX;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using NORRARO.Vridge.SharedUtils.Settings;

namespace NORRARO.Vridge.Transmission.Utils
{
    public class EccStepper
    {
        EccBreaker breaker = new EccBreaker();

        float currentEccPercent;
        int packetsLost;
        int packetsTransported;

        public int EffectiveEccPercent
        {
            get
            {
                // Truncated to an int after clamping; a fixed percent overrides it, and an active
                // breaker forces 0 over both.
                var eccPercent = (int)MathUtil.Clamp(currentEccPercent,
                    VridgeSettings.Current.VideoEccMinPercent,
                    VridgeSettings.Current.VideoEccMaxPercent);

                if (VridgeSettings.Current.VideoEccFixedPercent != null)
                {
                    eccPercent = VridgeSettings.Current.VideoEccFixedPercent.Value;
                }

                if (breaker.IsBreakerTriggered)
                    return 0;

                return eccPercent;
            }
        }

        public void Reset()
        {
            currentEccPercent = VridgeSettings.Current.VideoEccMinPercent;
            packetsTransported = 0;
            packetsLost = 0;
            // A fresh breaker also drops any running break and its escalated length.
            breaker = new EccBreaker();
        }

        public void ReportFrameTransport(bool wasReceived)
        {
            packetsTransported++;

            if (packetsTransported <= 180)
                return;

            if (wasReceived)
            {
                int fpsPacketCount = 1000;
                // One loss adds a full percent, which takes 1000 received frames to undo.
                currentEccPercent -= 1.0f / fpsPacketCount;
            }
            else
            {
                currentEccPercent += 1f;
                packetsLost++;
            }

            var lostPercent = packetsLost / (float)packetsTransported;

            // At 60 FPS this fires every 18000 reports.
            if (0 == packetsTransported % (VridgeSettings.Current.FPS * 60 * 5))
            {
                DiagnosticHelper.Insights.TrackMetric("Frame loss", lostPercent);
                DiagnosticHelper.Insights.TrackMetric("ECC", EffectiveEccPercent / 100f);
                SharedLogger.Debug($"Network frame loss: {lostPercent:P} @ {EffectiveEccPercent}% ECC.");
            }

            // The breaker sees the value before this report's clamp.
            breaker.ReportFrameTransport(wasReceived, currentEccPercent);

            currentEccPercent = MathUtil.Clamp(currentEccPercent,
                VridgeSettings.Current.VideoEccMinPercent,
                VridgeSettings.Current.VideoEccMaxPercent);
        }
    }
}
