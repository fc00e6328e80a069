/*
 * Picks one hardware GPU adapter and holds the Direct3D 11 device created on it, shared
 * process-wide through a lazily built singleton. Construction lists the non-software adapters
 * once, then creates the device on the recommended adapter. Later calls can switch to the next
 * adapter or re-apply the recommendation, and each switch replaces Device. The static adapter
 * index starts at -1, so the first recommendation always creates a device.
 */
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using System;
using System.Collections.Generic;
using System.Linq;
using NORRARO.Vridge.Transmission.Diagnostic;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;

using Device = SharpDX.Direct3D11.Device;

namespace NORRARO.Vridge.Transmission.D3D11
{
    internal class GPUContext : IDisposable
    {
        private static readonly object SingletonLock = new object();
        private static GPUContext instance = null;
		/// <summary>
		/// -1 means no device yet; it matches no valid adapter index, which forces the first
		/// InitializeWithRecommendedAdapter to create one.
		/// </summary>
		private static int currentGpuIndex = -1;
		private List<Adapter1> availableAdapters;

        internal static GPUContext Instance
        {
            get
            {
                lock (SingletonLock)
                {
                    // The lock makes concurrent first calls build a single instance; construction
                    // itself creates the device.
                    return instance ?? (instance = new GPUContext());
                }
            }
        }

        public static int GPUIndex => currentGpuIndex;
        public Device Device { get; private set; }
        public int GPUCount => availableAdapters.Count;
		public bool NvidiaAdapterInUse { get; private set; }
        public long UsedAdapterId { get; private set; }

        private GPUContext()
        {
			EnumerateAdapters();
			InitializeWithRecommendedAdapter();
        }

		private void EnumerateAdapters()
		{
			var line = "Available GPUs: ";

			var adapterFactory = new Factory1();
			// Software adapters are excluded, so every index used elsewhere counts hardware
			// adapters only, in factory order.
			var gpus = adapterFactory.Adapters1.Where(a => !a.Description1.Flags.HasFlag(AdapterFlags.Software)).ToList();
			for (int i = 0; i < gpus.Count; i++)
			{
				line += Environment.NewLine + $"Adapter {i} : {gpus[i].Description1.Description.Trim('\0')}";
			}
			Logger.Info(line);
			availableAdapters = gpus;
		}

		private void InitializeWithAdapter(Adapter adapter)
		{
			Logger.Info("Creating GPU context.");

			DeviceCreationFlags creationFlags = DeviceCreationFlags.None;
			try
			{
				// If creation fails, the fatal report ends the process, so the lines below always
				// have a Device.
				Device = new Device(adapter, creationFlags);
			}
			catch (SharpDXException e)
			{
				DiagnosticHelper.HandleException(e, ProblemSeverity.Fatal, new Dictionary<string, string>{{"Adapter", adapter.Description.Description.Trim('\0')}});
			}

            // Reads the adapter back from the created device rather than trusting the argument, so
            // the log and UsedAdapterId (that adapter's LUID) reflect what was really used.
            var myDevice = Device.QueryInterface<SharpDX.DXGI.Device>();
            var usedAdapter = myDevice.Adapter.Description.Description.Trim('\0');
            // Case-insensitive match, unlike the ordinal match in FindBestAdapter.
            NvidiaAdapterInUse = usedAdapter.IndexOf("NVIDIA", StringComparison.InvariantCultureIgnoreCase) >= 0;
            UsedAdapterId = myDevice.Adapter.Description.Luid;
			SharedLogger.Info($"GPU context created on device {usedAdapter} / {UsedAdapterId}");

			// Turns on the device's multithread protection so its immediate context can be called
			// from several threads.
			Device.QueryInterface<DeviceMultithread>().SetMultithreadProtected(true);
		}

		private (int, Adapter) FindBestAdapter()
		{
			var candidateSubstrings = new[] { "NVIDIA", "AMD" };
			var adapters = availableAdapters;


			// A saved index beyond the adapters now present falls back to the choice by vendor.
			if (VridgeSettings.Current.GPUSelectionMode == GPUSelectionMode.Manual && VridgeSettings.Current.GPUIndex < adapters.Count)
			{
				var savedIndex = VridgeSettings.Current.GPUIndex;
				return (savedIndex, adapters[savedIndex]);
			}

			// Takes the first adapter whose description contains a vendor substring, compared
			// ordinally (case-sensitive); e.g. [integrated, dedicated] gives (1, dedicated), and
			// with no match index 0 is used.
			foreach (var dedicatedGpu in adapters)
			{
				if (!candidateSubstrings.Any(vendor => dedicatedGpu.Description1.Description.IndexOf(vendor, StringComparison.Ordinal) >= 0)) continue;

				return (adapters.IndexOf(dedicatedGpu), dedicatedGpu);
			}

			return (0, adapters[0]);
		}

        public bool InitializeWithNextAdapter()
        {
	        if (GPUCount == 1)
	        {
		        return false;
	        }

	        var adapters = availableAdapters;
            // Wraps around: with 3 adapters, index 2 moves to 0.
            currentGpuIndex = (currentGpuIndex + 1) % adapters.Count;

            var adapter = adapters[currentGpuIndex];
	        InitializeWithAdapter(adapter);

            return true;
        }

        public bool InitializeWithRecommendedAdapter()
        {
            var (index, dedicatedGpu) = FindBestAdapter();

            // Recreates the device only when the recommendation changed; otherwise returns false
            // and keeps the current device.
            if (currentGpuIndex != index)
            {
				currentGpuIndex = index;
	            InitializeWithAdapter(dedicatedGpu);

				return true;
            }

            return false;
        }

        public void Dispose()
        {
			Device.Dispose();
        }
    }
}
