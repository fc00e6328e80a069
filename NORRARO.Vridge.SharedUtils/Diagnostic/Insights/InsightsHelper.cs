/*
 * Wraps an Application Insights TelemetryClient that sends named usage events, metrics and
 * exceptions. Most of them are enriched with hardware, stream and device properties from
 * GetExtraProperties. The constructor sets the OS, session, user and version context once, so
 * every later call shares it, and it hooks process exit to raise SessionEnd and then flush.
 * TrackException is the path DiagnosticHelper uses: it skips one known warning pattern and merges
 * native trace, event log and caller properties.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using NLog.Targets;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;

namespace NORRARO.Vridge.SharedUtils.Diagnostic.Insights
{
    public class InsightsHelper
    {
        public const string InsightsKey = "00000000-0000-0000-0000-000000000000";
        public const string InsightsMetricKey = "INSIGHTS_METRIC_KEY_PLACEHOLDER";

        /// <summary>
        /// The static start time is set when the class is first used. First connection time, App
        /// startup time and Session length are all measured from it.
        /// </summary>
        public static DateTime StartupTime = DateTime.Now;

        /// <summary>
        /// Its SessionId becomes the telemetry session id in the constructor.
        /// </summary>
        private SessionLock session;

        public TelemetryClient Telemetry { get; }

        /// <summary>
        /// Raised on process exit before the final flush, so events that handlers send are still
        /// flushed.
        /// </summary>
        public event VridgeSettings.EmptyEventHandler SessionEnd;

        public void OnPhoneConnect(string ip, bool isFirstConnection, string deviceModel, string mobileAppVersion)
        {
            bool isUsb = ip.StartsWith("192.168.42.") || ip.StartsWith("192.168.43") || ip.StartsWith("172.20.10");

            // Do NOT change it. plx.
            var evType = new EventTelemetry("Phone connected");
            evType.Properties.Add("Connection method", isUsb ? "USB" : "WiFi");
            evType.Properties.Add("Mobile model", deviceModel);
            evType.Properties.Add("Mobile version", mobileAppVersion);

            if (isFirstConnection)
            {
                // Milliseconds since StartupTime, e.g. a first connection 12.5 s after start gives
                // 12500.
                evType.Metrics.Add("First connection time", (DateTime.Now - StartupTime).TotalMilliseconds);
            }

            Telemetry.TrackEvent(evType);
        }

        public void OnPhoneConnectOutdated(string deviceModel, string mobileAppVersion)
        {
            // Do NOT change it. plx.
            var evType = new EventTelemetry("Phone connected");
            evType.Properties.Add("Mobile model", deviceModel);
            evType.Properties.Add("Mobile version", mobileAppVersion);

            Telemetry.TrackEvent(evType);
        }

        public void OnVrLaunch(string type, Stopwatch sw = null)
        {
            // The event name embeds type, e.g. "Demo" gives "Play Demo clicked".
            var evType = new EventTelemetry("Play " + type + " clicked");

            if (sw != null)
            {
                // ElapsedMilliseconds is read at call time without stopping the watch, so the
                // caller decides the measured span.
                evType.Metrics.Add("VR startup time", sw.ElapsedMilliseconds);
            }

            Telemetry.TrackEvent(evType);
        }

        public void OnVridgeNotResponding(bool vridgeNeverStarted)
        {
            Telemetry.TrackEvent("VRidge not responding", new Dictionary<string, string>
            {
                { "VRidge never responded", vridgeNeverStarted.ToString() }
            });
        }

        public void OnStartup(AppType appType)
        {
            var evType = new EventTelemetry("Startup: " + appType.ToString());
            Telemetry.TrackEvent(evType);
        }

        public void OnStartupComplete()
        {
            var evType = new EventTelemetry("Startup complete");
            GetExtraProperties(evType.Properties);
            evType.Metrics.Add("App startup time", (DateTime.Now - StartupTime).TotalMilliseconds);
            Telemetry.TrackEvent(evType);
        }

        public void OnLicenseDownload(bool hasVRidgePremium, bool hasGamewarp)
        {
            // Both flags give "VRidge GameWarp" and premium alone gives "VRidge Unlimited".
            // GameWarp without premium falls through to "Free".
            string licenseNameSelector = (hasGamewarp && hasVRidgePremium) ? "VRidge GameWarp" : (hasVRidgePremium ? "VRidge Unlimited" : "Free");
            Telemetry.TrackEvent("License download", new Dictionary<string, string>
            {
                { "License", licenseNameSelector }
            });
        }

        public void OnVRidgeQuit(IDictionary<string, double> metrics,
                                 Dictionary<string, string> properties = null)
        {
            if (properties != null)
            {
                // Merging skips keys already present, so caller-supplied values win over the built
                // ones.
                GetExtraProperties(properties); // processes and adds data to already passed properties
            }
            else
            {
                properties = GetExtraProperties();
            }

            // metrics must be non-null and must not already hold this key, or Add throws. The
            // caller's dictionary is modified.
            metrics.Add("Session length (s)", (DateTime.Now - StartupTime).TotalSeconds);

            Telemetry.TrackEvent("VRidge exit", properties, metrics);
        }

        public void OnLinkClick(string linkName, string url, string screen)
        {
            Telemetry.TrackEvent("Desktop link click", new Dictionary<string, string>
            {
                { "Link name", linkName },
                { "URL", url },
                { "Screen", screen }
            });
        }

        public void OnEncoderFailure(string encoder, Exception exception)
        {
            var dict = new Dictionary<string, string> { { "Failing encoder", encoder } };

            // Encoder failures go straight to the client rather than through TrackException, so
            // they carry no severity and no hardware or device properties.
            if (exception is NativeException nativeTraceException && !string.IsNullOrWhiteSpace(nativeTraceException.NativeTrace))
            {
                dict.Add("NativeTrace", nativeTraceException.NativeTrace);
            }

            Telemetry.TrackException(exception, dict);
        }

        public void OnEccBreaker(int breakLengthSec)
        {
            var dict = new Dictionary<string, string> { { "Break time", breakLengthSec.ToString() } };
            // The caller's "Break time" entry stays, because merging adds only missing keys.
            GetExtraProperties(dict);
            Telemetry.TrackEvent("ECC Breaker", dict);
        }

        public InsightsHelper()
        {
            Telemetry = new TelemetryClient(new TelemetryConfiguration(InsightsKey));
            // Each constructed instance subscribes its own exit handler.
            AppDomain.CurrentDomain.ProcessExit += OnExit;
            session = new SessionLock();
            Telemetry.Context.Device.OperatingSystem = Environment.OSVersion.ToString();
            Telemetry.Context.Session.Id = session.SessionId;
            Telemetry.Context.User.Id = HardwareInfo.GenerateLocalId();
            Telemetry.Context.Component.Version = Version.VersionString;
            // RoleInstance reuses the user id, so both fields carry the same per-machine value.
            Telemetry.Context.Cloud.RoleInstance = Telemetry.Context.User.Id;

        }

        /// <summary>
        /// Builds a fresh dictionary on each call. When a target is given, it copies in only keys
        /// the target lacks and still returns the fresh dictionary, not the merged target. Any
        /// exception yields a dictionary holding only "Property error", and the target may already
        /// hold some entries.
        /// </summary>
        public static Dictionary<string, string> GetExtraProperties(IDictionary<string, string> dictionaryToMergeProperties = null)
        {
            try
            {
                var diagData = DiagnosticData.Build();

                var dictionaryToReturn = new Dictionary<string, string>
                {
                    { "CPU", diagData.Processor },
                    { "GPU", diagData.GraphicsCardFullString },
                    { "GPU Model", diagData.GraphicsCardModel },
                    { "Encoder", diagData.UsedEncoder },
                    { "Stream Resoluion", diagData.StreamResolution },
                    { "Stream Bitrate", diagData.StreamBitrate },
                    { "Battery Status", diagData.BatteryStatus }
                };

                // Device fields appear only when a recent device exists, with a null name or
                // version reported as "n/a".
                if (VridgeSettings.Current.MostRecentDevice != null)
                {
                    var device = VridgeSettings.Current.MostRecentDevice;
                    dictionaryToReturn["Device family"] = device.Type.ToString();
                    dictionaryToReturn["Device model"] = device.Name ?? "n/a";
                    dictionaryToReturn["Device app version"] = device.Version ?? "n/a";
                    dictionaryToReturn["Device reprojection support"] = device.SupportsReprojection.ToString();
                    dictionaryToReturn["Device connection"] = VridgeSettings.Current.ConnectionType.ToString();
                }

                if (dictionaryToMergeProperties == null)
                {
                    return dictionaryToReturn;
                }

                foreach (var prop in dictionaryToReturn)
                {
                    if (!dictionaryToMergeProperties.ContainsKey(prop.Key))
                    {
                        dictionaryToMergeProperties.Add(prop.Key, prop.Value);
                    }
                }

                return dictionaryToReturn;
            }
            catch (Exception e)
            {
                return new Dictionary<string, string>
                {
                    { "Property error", e.Message }
                };
            }
        }

        public void TrackException(Exception exception, ProblemSeverity severity, Dictionary<string, string> extraProps = null)
        {
            // The ignore check applies only to warnings, so every fatal severity is always sent.
            if (severity == ProblemSeverity.Warning && IsExceptionIgnored(exception))
            {
                return;
            }

            // A logging failure is swallowed so that the exception is still tracked.
            try
            {
                if (severity == ProblemSeverity.Warning)
                {
                    SharedLogger.Warn("Exception warning:\n" + exception);
                }
            }
            catch (Exception)
            {
            }

            var dictionary = GetExtraProperties();
            // Every level except Warning is labelled "Fatal", e.g. FatalControlled.
            dictionary.Add("Severity", severity == ProblemSeverity.Warning ? "Warning" : "Fatal");
            if (exception is NativeException nativeTraceException)
            {
                if (!string.IsNullOrWhiteSpace(nativeTraceException.NativeTrace))
                {
                    dictionary.Add("NativeTrace", nativeTraceException.NativeTrace);
                }

                if (!string.IsNullOrWhiteSpace(nativeTraceException.EventLog))
                {
                    dictionary.Add("EventLog", nativeTraceException.EventLog);
                }
            }

            if (extraProps != null)
            {
                foreach (var prop in extraProps)
                {
                    // extraProps keys must not repeat a key already added, such as "Severity" or
                    // "CPU", or Add throws ArgumentException.
                    dictionary.Add(prop.Key, prop.Value);
                }
            }

            Telemetry.TrackException(exception, dictionary);
        }

        // Event handlers
        private void OnExit(object sender, EventArgs e)
        {
            // SessionEnd runs before Flush so that its events are included.
            SessionEnd?.Invoke();
            Flush();
        }

        // Public helper functions
        public void Flush()
        {
            Telemetry.Flush();
        }

        private bool IsExceptionIgnored(Exception x)
        {
            try
            {
                if (x.InnerException != null)
                {
                    // Matches only an AggregateException whose inner NullReferenceException stack
                    // mentions both the callback and DialogHost.
                    if (x is AggregateException aggregateException &&
                        aggregateException.InnerException is NullReferenceException && x.InnerException.StackTrace.Contains("<IsOpenPropertyChangedCallback>") &&
                        x.InnerException.StackTrace.Contains("MaterialDesignThemes.Wpf.DialogHost"))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception)
            {
                // Any error while inspecting, such as a null StackTrace, returns false, so the
                // exception is still tracked.
                return false;
            }
        }

        public void TrackMetric(string name, float value)
        {
            // Extra properties are rebuilt on every call, so each metric carries current device
            // and stream data.
            Telemetry.TrackMetric(name, value, GetExtraProperties());
        }
    }
}
