/*
 * Runs the encoder process. The static constructor sets up startup, hooks assembly verification
 * and records the machine id and available encoders before Main runs. Main starts the router
 * either standalone or under a parent process, and in the controlled case ties shutdown to that
 * parent's exit. Parent exit, console close and unhandled exceptions all lead into CleanupAndExit,
 * which removes the injector, picks an exit code and fires Exiting before Environment.Exit.
 * KillVridge and WaitForTerminationFile form a file-based stop signal that shares killMeFileName
 * and isWorking.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using NORRARO.Vridge.Transmission.Diagnostic;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Diagnostic;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using NORRARO.Vridge.SharedUtils.Settings;
using VridgeSettingsWatcher = NORRARO.Vridge.SharedUtils.Settings.Helpers.VridgeSettingsWatcher;
using NORRARO.Vridge.SharedUtils.Settings.Helpers;
using NORRARO.Vridge.Transmission.Injection;
using NORRARO.Vridge.Transmission.IO;
using NORRARO.Vridge.Transmission.Utils;

namespace NORRARO.Vridge.Transmission
{
    public class Program
    {
        private static string gameName = "null";

        private static bool isWorking = true;
        /// <summary>
        /// Relative path, so it resolves against the current working directory; KillVridge writes
        /// it and WaitForTerminationFile polls for it.
        /// </summary>
        private static string killMeFileName = "Config/exitrequested.vdg";
        private static bool isProbeRun = false;

        private static bool isQuittingDueToTimeLimit = false;

        internal static string MachineId;
        private static IVridgeInjector injector;
        /// <summary>
        /// Set from injector.IsDisposed in CleanupAndExit; once true, later calls return early, and
        /// it also decides whether the caller's error code becomes the exit code.
        /// </summary>
        private static bool isDisposed = false;

        public static event VridgeSettings.EmptyEventHandler Exiting;


        static Program()
        {
            StartupCommon.Init();

            // Attached here so it is in place before Main and covers every assembly loaded from
            // now on; those already loaded (Mono loads the program's references up front) are
            // checked at once.
            AppDomain.CurrentDomain.AssemblyLoad += AssemblySecurity.CurrentDomain_AssemblyLoad;
            foreach (var loaded in AppDomain.CurrentDomain.GetAssemblies())
                AssemblySecurity.CurrentDomain_AssemblyLoad(null, new AssemblyLoadEventArgs(loaded));

            try
            {
                MachineId = HardwareInfo.GenerateMachineID();
            }
            catch (Exception x)
            {
                Logger.Error(x.ToString());
                MessageBox.Show("Critical loading error. Please send files in CyvoVex/logs/ folder to support@vendor.example.");
                Environment.Exit(-5534);
            }

            // Take a note of available encoders to avoid picking already rejected ones in the futrure
            HardwareInfo.SeedMFTList(MFUtils.GetAvailableH264MFTs(true));

            // The discarded read only forces the property getter to run now, during startup.
            _ = HardwareInfo.IsNvidia;
        }

        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            ConfigureGC();
            DumpSysData();

            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;

            // With no arguments the router runs standalone; with any argument containing
            // "controlled" it runs under a parent process; any other arguments start neither mode
            // but still reach the settings hook below.
            if (args.Length == 0)
            {
                Router.StartStandalone();
                Counters.Show();
            }
            else if (args.Any(x => x.Contains("controlled")))
            {
                Router.StartControlled();
                var parent = ProcessUtils.GetParentProcess();

                if (parent != null)
                {
                    Logger.Info("Started by: " + parent.ProcessName);
                    // Process.Exited is only raised when this is set; the handler then shuts this
                    // process down along with the parent.
                    parent.EnableRaisingEvents = true;
                    parent.Exited += (_, __) =>
                        {
                            Logger.Info("Parent process: " + parent.ProcessName + " exited. Shutting down.");
                            CleanupAndExit();
                        };

                    ToggleConsoleVisibility(false);
                }
                else
                    DiagnosticHelper.HandleException(new Exception("Can't link to parent process events."), ProblemSeverity.Warning);

            }

            VridgeSettingsWatcher.SettingsChanged += Router.Instance.HandleSettingsChange;
            Counters.LinkToInsights();
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs eventArgs)
        {
            Exception ex = (Exception)eventArgs.ExceptionObject;

            CleanupAndExit(errorCode: ex.HResult);
        }

        private static void ConfigureGC()
        {
            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;

            // The delegate sits in a static readonly field so the native console handler never
            // calls into a collected delegate.
            GC.KeepAlive(onConsoleClose);
            SetConsoleCtrlHandler(onConsoleClose, true);
        }

        /// <summary>
        /// Returns without exiting on a probe run or when a disposed shutdown already happened.
        /// Exit code is -402 when quitting on the time limit, else errorCode if the injector
        /// reported itself disposed, else -301; with no injector isDisposed stays false, so an
        /// unhandled exception with HResult 5 and no injector exits with -301.
        /// </summary>
        private static void CleanupAndExit(string crashMsg = null, int errorCode = 0)
        {
            // If enconder gets unstable during a cable probe test re-encoding, we want to quietly exit without
            // reporting an error.
            if (isProbeRun)
            {
                Logger.InjectionLog("Finishing probe run.");
                return;
            }

            // ---------------------------------------------
            // I. we should clean up injections, if any
            // II. we should log fatal event in case it is.
            // II. we should send an error exit code
            // ---------------------------------------------

            if (isDisposed)
                return;

            if (crashMsg != null)
                Logger.Fatal("VRidge is crashing: " + crashMsg);
            else
                Logger.Info("VRidge is exiting gracefully.");

            if (null != injector)
            {
                // IsDisposed is read right after the removal, so the
                // exit code depends on the injector's state at that moment.
                injector.RemoveVridge();

                var processExitCode = injector.ProcessExitCode;
                if (processExitCode != -15614564)
                { // When we end VRidge from Steam config, this code is usually returned, because we don't fetch
                  // the code itself.
                  Logger.InjectionLog("Watched process exited with code: " + processExitCode);
                }

                isDisposed = injector.IsDisposed;
            }


            isWorking = false;

            int exitCode;
            if (isQuittingDueToTimeLimit)
                exitCode = -402;
            else if (isDisposed)
                exitCode = errorCode;
            else
                exitCode = -301; //generic error

            // Subscribers run before Environment.Exit ends the process.
            Exiting?.Invoke();

            Logger.Info("Exiting with: " + exitCode);

            Environment.Exit(exitCode);
        }

        private delegate bool ConsoleEventDelegate(int eventType);


        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern bool SetConsoleCtrlHandler(ConsoleEventDelegate callback, bool add);

        private static readonly ConsoleEventDelegate onConsoleClose = new ConsoleEventDelegate(consoleEventCallback);

        /// <summary>
        /// Returning false passes the event on to the next registered handler; only type 2, which
        /// this code logs as the console closing, triggers shutdown.
        /// </summary>
        private static bool consoleEventCallback(int eventType)
        {
            if (eventType == 2)
            {
                Logger.Info("Console closing.");
                CleanupAndExit();
            }
            return false;
        }

        /// <summary>
        /// Clears any stale request file first, ignoring errors, then polls every 200 ms; finding
        /// the file deletes it and throws NotReportableException on the calling thread. The loop
        /// ends without throwing once CleanupAndExit sets isWorking to false.
        /// </summary>
        private static void WaitForTerminationFile()
        {
            try
            {
                File.Delete(killMeFileName);
            }
            catch (Exception) { }

            isWorking = true;

            while (isWorking)
            {
                if (File.Exists(killMeFileName))
                {
                    File.Delete(killMeFileName);
                    throw new NotReportableException(new ThreadInterruptedException("Termination file found"));
                }
                Thread.Sleep(200);
            }
        }

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        private static void DumpSysData()
        {
            CultureInfo ci = CultureInfo.InstalledUICulture;
            Logger.Info("Region info:");
            Logger.Info("Name: " + ci.Name);
            Logger.Info("Display Name: " + ci.DisplayName);
            Logger.Info("English Name: " + ci.EnglishName);

            Logger.Info("OS: " + Environment.OSVersion.VersionString);
            Logger.Info("CPU: " + HardwareInfo.GetCPUName());
            Logger.Info("GPU: " + HardwareInfo.LoadGPUData());
            Logger.Info("End of system information");
            Logger.Info("==============================");
        }

        public static void KillVridge()
        {
            // Creates an empty file at the path WaitForTerminationFile polls, which is how a stop
            // reaches that loop.
            File.WriteAllText(killMeFileName, "");
        }

        private static void ToggleConsoleVisibility(bool isVisible)
        {
            // 5 shows the window and 0 hides it, matching isVisible.
            ShowWindow(GetConsoleWindow(), isVisible ? 5 : 0);
        }
    }
}
