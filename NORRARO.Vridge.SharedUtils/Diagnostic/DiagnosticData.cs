/*
 * Gathers a snapshot of GPU, CPU, AppData path, stream settings and battery state as strings for
 * diagnostics. Build first fills the hardware fields, then reads each stream setting from the
 * current settings, recording "Error: " plus the exception text if that read throws.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using NORRARO.Vridge.SharedUtils.Settings;

namespace NORRARO.Vridge.SharedUtils.Diagnostic {
    class DiagnosticData {
		public string GraphicsCardFullString { get; private set; }
		public string GraphicsCardModel { get; private set; }
		public string Processor { get; private set; }
		public string AppDataPath { get; private set; }
		public string UsedEncoder { get; private set; }
		public string StreamResolution { get; private set; }
		public string StreamBitrate { get; private set; }
		public string BatteryStatus { get; set; }
		
        public static DiagnosticData Build()
        {
			var gpuData = HardwareInfo.LoadGPUData();

            var data = new DiagnosticData
            {
                GraphicsCardFullString = gpuData,
                GraphicsCardModel = HardwareInfo.GpuModelString,
                Processor = HardwareInfo.GetCPUName(),
                AppDataPath = Environment.ExpandEnvironmentVariables("%AppData%"),
            };
			
			// Each setting read has its own try block, so one failing read leaves the others
			// filled instead of aborting the whole snapshot.
			try {
				data.UsedEncoder = VridgeSettings.Current.PrefEncoder.ToString();
			} catch (Exception e) {
				data.UsedEncoder = "Error: " + e;
			}

			try {
				data.StreamResolution = VridgeSettings.Current.Resolution.ToString();
			} catch (Exception e) {
				data.StreamResolution = "Error: " + e;
			}

			try {
				data.StreamBitrate = VridgeSettings.Current.BitrateMbps.ToString();
			} catch (Exception e) {
				data.StreamBitrate = "Error: " + e;
			}

			// Unlike the settings reads, any failure here stores "n/a" and discards the exception
			// details.
			try {
				data.BatteryStatus = System.Windows.Forms.SystemInformation.PowerStatus.BatteryChargeStatus.ToString();
			} catch {
				data.BatteryStatus = "n/a";
			}

			return data;
        }
    }
}
