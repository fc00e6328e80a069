/*
 * Holds process-wide counters for packets, frames and encoder outcomes, updated by other code
 * through these static fields. Show opens a live readout window on its own STA thread; the
 * window's UpdateTick calls Readout, which rebuilds the text from the counters on that thread.
 * LinkToInsights hooks session end so the totals, a guessed dominant capture mode and some
 * settings are sent when the session closes.
 */
using System;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.AppRating;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.Transmission.Utils;

namespace NORRARO.Vridge.Transmission.Diagnostic
{
	internal class Counters
	{
		public static readonly NamedCounter PhonePacketsSent = new NamedCounter("Packets tx -> phone");
		public static readonly NamedCounter PhonePacketsReceived = new NamedCounter("Packets rx <- phone");
		public static readonly StopwatchCounter VRPacketsSentPerSec = new StopwatchCounter("Packets tx -> driver");
		public static readonly NamedCounter PacketsQueuedToPhone = new NamedCounter("Queue -> phone");
		public static readonly NamedCounter PacketsQueuedToVR = new NamedCounter("Queue -> vr");

		public static readonly StopwatchCounter FramesCapturedPerSec = new StopwatchCounter("Frames captured");
		public static readonly StopwatchCounter FramesTransformedPerSec = new StopwatchCounter("Frames transformed");
		public static readonly StopwatchCounter FramesEncodedPerSec = new StopwatchCounter("Frames encoded");
		public static readonly StopwatchCounter FramesDeliveredPerSec = new StopwatchCounter("Frames delivered");
		public static readonly StopwatchCounter AudioFramesCaptured = new StopwatchCounter("Audio samples captured");
		public static readonly StopwatchCounter VrFramesCaptured = new StopwatchCounter("VR frames captured");
		public static readonly StopwatchCounter GamewarpFramesCaptured = new StopwatchCounter("Gamewarp frames captured");
		public static readonly NamedCounter GamewarpHeadInputEnabledTicks = new NamedCounter("Gamewarp head-input ticks");

		public static readonly NamedCounter CounterTexturesSkipped = new NamedCounter("Textures skipped (encoder was busy)");
		public static readonly NamedCounter CounterMissedSamples = new NamedCounter("Samples missed (encoder was free)");
		public static readonly NamedCounter CounterEncoderFull = new NamedCounter("Textures missed (encoder was full)");
		public static readonly StopwatchCounter KeyframesRequestedPerSec = new StopwatchCounter("Keyframes requested");
		public static readonly NamedCounter CounterSourceFrameSkips = new NamedCounter("Null source frames");

		private static CounterOutput form;
		private static StringBuilder outputString;

		public static void Show()
		{
			// Returns when a window already exists, so repeated calls don't open more windows.
			if (form != null)
			{
				return;
			}

			// The builder is created before the thread starts, so Readout, run from the window's
			// ticks, finds it ready.
			outputString = new StringBuilder();
			Thread startWindowThread = new Thread(delegate ()
			{
				form = new CounterOutput();
				form.UpdateTick += delegate { Readout(); };
				Application.Run(form);
			});
			// Windows Forms needs a single-threaded apartment; Application.Run keeps this thread
			// in the window's message loop until it closes.
			startWindowThread.SetApartmentState(ApartmentState.STA);
			startWindowThread.Start();
		}

		public static void Readout()
		{
			// Runs on the window's thread, so setting the label text needs no marshalling. The VR
			// and Gamewarp counters are not listed here but go into the session-end report.
			outputString.Clear();

			outputString.AppendLine(PhonePacketsSent.ToString());
			outputString.AppendLine(PhonePacketsReceived.ToString());
			outputString.AppendLine(VRPacketsSentPerSec.ToString());
			outputString.AppendLine(PacketsQueuedToPhone.ToString());
			outputString.AppendLine(PacketsQueuedToVR.ToString());
			outputString.AppendLine();
			outputString.AppendLine(FramesCapturedPerSec.ToString());
			outputString.AppendLine(FramesTransformedPerSec.ToString());
			outputString.AppendLine(FramesEncodedPerSec.ToString());
			outputString.AppendLine(FramesDeliveredPerSec.ToString());
			outputString.AppendLine(AudioFramesCaptured.ToString());
			outputString.AppendLine(KeyframesRequestedPerSec.ToString());
			outputString.AppendLine();
			outputString.AppendLine(CounterTexturesSkipped.ToString());
			outputString.AppendLine(CounterEncoderFull.ToString());
			outputString.AppendLine(CounterMissedSamples.ToString());
			outputString.AppendLine(CounterSourceFrameSkips.ToString());

			form.LblCounters.Text = outputString.ToString();
		}

		public static void LinkToInsights()
		{
			// Each call adds another handler, so calling this twice sends the report twice.
			DiagnosticHelper.Insights.SessionEnd += () =>
			{
				// Passes the total number of encoded frames to AppRatingHelper.
				AppRatingHelper.OnVridgeQuit(FramesEncodedPerSec.TotalHits);

				var stringMetrics = new System.Collections.Generic.Dictionary<string, string>();
				// Counters are keyed by their display names, with totals from TotalHits for
				// stopwatch counters and Value for plain ones; skipped textures use their own key,
				// not the counter name.
				System.Collections.Generic.IDictionary<string, double> numbers = new System.Collections.Generic.Dictionary<string, double>
				{
					{ PhonePacketsSent.Name, PhonePacketsSent.Value },
					{ PhonePacketsReceived.Name, PhonePacketsReceived.Value },
					{ FramesCapturedPerSec.Name, FramesCapturedPerSec.TotalHits },
					{ FramesEncodedPerSec.Name, FramesEncodedPerSec.TotalHits },
					{ FramesDeliveredPerSec.Name, FramesDeliveredPerSec.TotalHits },
					{ AudioFramesCaptured.Name, AudioFramesCaptured.TotalHits },
					{ VrFramesCaptured.Name, VrFramesCaptured.TotalHits },
					{ GamewarpFramesCaptured.Name, GamewarpFramesCaptured.TotalHits },
					{ "Skipped frames", CounterTexturesSkipped.Value }
				};

				var detectedMode = "Mix";
				// A mode counts as dominant when it has more than 70% of VR plus Gamewarp frames:
				// 800 VR and 200 Gamewarp give a threshold of 700, so VR; 500 and 500 stay Mix, as
				// do 0 and 0, where neither exceeds 0.
				var threshold = (GamewarpFramesCaptured.TotalHits + VrFramesCaptured.TotalHits) * 0.7;
				if (VrFramesCaptured.TotalHits > threshold)
				{
					detectedMode = "VR";
				}
				else if (GamewarpFramesCaptured.TotalHits > threshold)
				{
					detectedMode = "Gamewarp";
					// Gamewarp settings are reported only when Gamewarp dominates.
					numbers["Gamewarp scale"] = VridgeSettings.Current.GamewarpSettings.WarpScale;
					numbers["Gamewarp sensitivity X"] = VridgeSettings.Current.GamewarpSettings.PointsPerDeg.X;
					numbers["Gamewarp sensitivity Y"] = VridgeSettings.Current.GamewarpSettings.PointsPerDeg.Y;
					numbers["Gamewarp head input ticks"] = GamewarpHeadInputEnabledTicks.Value;
					stringMetrics["Gamewarp reprojection"] = VridgeSettings.Current.GamewarpSettings.Reprojection.ToString();
					stringMetrics["Gamewarp aspect ratio"] = VridgeSettings.Current.GamewarpSettings.WarpAspectRatio.ToString();
					stringMetrics["Gamewarp left controller role"] = VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.ThumbRole.ToString();
					stringMetrics["Gamewarp right controller role"] = VridgeSettings.Current.GamewarpSettings.RightControllerMapping.ThumbRole.ToString();
				}

				try
				{
					// Any exception while reading these settings is swallowed so the report still
					// goes out, but entries after the failing line, including the dominant mode,
					// are then missing.
					stringMetrics["Integration-MouseKeyboardController"] = VridgeSettings.Current.MouseKeyboardControllerSettings.IsEnabled.ToString();
					stringMetrics["Integration-GamepadController"] = VridgeSettings.Current.GamepadControllerSettings.IsEnabled.ToString();
					stringMetrics["Integration-NoloWireless"] = VridgeSettings.Current.RemoteSettings.NoloSettings.IsEnabled.ToString();
					stringMetrics["Integration-MoonlightMode"] = VridgeSettings.Current.MoonlightMode.ToString();
					// Reports the chosen controller when enabled, otherwise the text False.
					stringMetrics["Integration-Finch"] = VridgeSettings.Current.FinchSettings.IsEnabled ? VridgeSettings.Current.FinchSettings.ControllerToUse : bool.FalseString;

					stringMetrics["Dominant capture mode"] = detectedMode;
				}
				catch (Exception)
				{
					// ignore
				}

				DiagnosticHelper.Insights.OnVRidgeQuit(numbers, stringMetrics);
			};
		}
	}
}
