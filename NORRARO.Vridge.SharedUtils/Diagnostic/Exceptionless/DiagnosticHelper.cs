/*
 * Sends exceptions to telemetry and the log, and ends the process for the two most severe levels.
 * HandleException uses Insights without a null check, so Init must run first. Init routes
 * unobserved task exceptions as warnings and unhandled AppDomain exceptions as fatal.
 * NativeException carries native stack lines, and ToString and the telemetry properties include
 * them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using NORRARO.Vridge.SharedUtils.Diagnostic.Insights;
using System.Windows.Forms;

namespace NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless
{
    /// <summary>
    /// Member order matters because HandleException compares with &gt;=: FatalSilent and Fatal
    /// exit, only Fatal also shows a message box, and Warning and FatalControlled let the process
    /// continue.
    /// </summary>
    public enum ProblemSeverity
    {
        Warning,
        FatalControlled,
        FatalSilent,
        Fatal
    }

    public static class DiagnosticHelper
    {
        public static InsightsHelper Insights { get; private set; }

        internal static void Init()
        {
            Insights = new InsightsHelper();
            TaskScheduler.UnobservedTaskException += (s, e) => HandleException(e.Exception, ProblemSeverity.Warning);
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => HandleException((Exception)e.ExceptionObject, ProblemSeverity.Fatal);
        }

        public static void HandleException(Exception exception, ProblemSeverity severity = ProblemSeverity.Warning, Dictionary<string, string> extraProps = null)
        {
            Insights.TrackException(exception, severity, extraProps);
            SharedLogger.Error("Unexpected (" + severity.ToString() + "): \n" + exception);

            if (severity == ProblemSeverity.Fatal)
            {
                MessageBox.Show("Critical error has occured. See Cyvovex\\logs folder for diagnostic data.", "Fatal error", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }

            if (severity >= ProblemSeverity.FatalSilent)
            {
                // The process exit code is the exception's HResult.
                Environment.Exit(exception.HResult);
            }
        }

        public static void Flush()
        {
            // The null-conditional makes Flush a no-op when called before Init.
            Insights?.Flush();
        }
    }

    public class NativeException : Exception
    {
        public string NativeTrace { get; set; }
        public string EventLog { get; set; }

        public NativeException(string message, IReadOnlyCollection<string> stackTrace) : base(message)
        {
            if (stackTrace != null && stackTrace.Any())
            {
                // A null or empty collection leaves NativeTrace null, so ToString falls back to
                // the base text.
                NativeTrace = string.Join("\r\n", stackTrace);
            }
        }

        public override string ToString()
        {
            if (string.IsNullOrWhiteSpace(NativeTrace))
            {
                return base.ToString();
            }

            return base.ToString() + Environment.NewLine + "==Native trace==" + Environment.NewLine + NativeTrace + Environment.NewLine + "==Native trace ends==";
        }
    }
}
