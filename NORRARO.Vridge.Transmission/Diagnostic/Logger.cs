/*
 * Static logging facade that forwards most levels to SharedLogger and turns on its console output
 * when first used. It also keeps the ten most recent encoder messages in a timestamped buffer, and
 * some debug methods are compiled out unless their symbols are defined.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using NORRARO.Vridge.SharedUtils;

namespace NORRARO.Vridge.Transmission.Diagnostic
{
    class Logger
    {
	    private const int LogVOffset = 12;
	    private const int LogMaxLines = 70;

	    enum StdHandle { Stdin = -10, Stdout = -11, Stderr = -12 };
	    enum FileType { Unknown, Disk, Char, Pipe };

	    [DllImport("kernel32.dll")]
	    static extern FileType GetFileType(IntPtr hdl);
	    [DllImport("kernel32.dll")]
	    static extern IntPtr GetStdHandle(StdHandle std);

		private static int currentLine = LogVOffset;
		private static bool isInputRedirected;
		private static List<string> nvencBuffer = new List<string>(20);

		static Logger() {
			SharedLogger.WriteToConsole();
			// Stdin that isn't a character device (pipe, file or unknown) counts as redirected,
			// and ClearConsole then does nothing.
			isInputRedirected = FileType.Char != GetFileType(GetStdHandle(StdHandle.Stdin));
		}

        public static void NVWriteLine(string msg) {
            if (String.IsNullOrWhiteSpace(msg))
            {
                return;
            }

			// Blank messages are dropped before this point; entries carry a UTC timestamp, and the
			// loop trims from the front so an 11th message evicts the oldest.
			nvencBuffer.Add($"{DateTime.UtcNow}: {msg}");
			while (nvencBuffer.Count > 10)
            {
				nvencBuffer.RemoveAt(0);
			}

            Info($"NVENC: {msg}");
        }

		/// <summary>
		/// Exposes the live list, so readers see later additions and removals.
		/// </summary>
		public static IList<string> NvencLogBuffer => nvencBuffer;

		public static void Info(string msg) {
	        SharedLogger.Info(msg);
        }

        public static void APILine(string msg) {
        }

        public static void ClearConsole()
        {

	        if (isInputRedirected)
	        {
		        return;
	        }

	        Console.Clear();
	    }

        public static void InjectionLog(string msg)
        {
	       Info(msg);
        }

        public static void Fatal(string msg)
        {
	        SharedLogger.Fatal(msg);
        }

        /// <summary>
        /// Calls to these Conditional methods, argument evaluation included, are removed unless the
        /// symbol is defined where the caller is compiled.
        /// </summary>
        [Conditional("DEBUG")]
        public static void DebugLine(string msg)
        {
	        SharedLogger.Debug(msg);
        }

		[Conditional("DEBUG_EVENTS")]
		public static void EventDebug(string msg) {
			SharedLogger.Debug(msg);
        }

		[Conditional("DEBUG_Processing")]
		public static void ProcessingDebug(string msg) {
			SharedLogger.Debug(msg);
		}

        public static void Verbose(string msg)
        {
        }

        public static void Error(string msg)
        {
	        SharedLogger.Error(msg);
        }

        public static void LogUnexpected(Exception exception, string description = null)
        {
	        // Writes two error entries: a header, with the description if it isn't blank, then the
	        // full exception text.
	        Error(!string.IsNullOrWhiteSpace(description) ? $"Unexpected behaviour ({description}): " : "Unexpected behaviour: ");
	        Error(exception.ToString());
        }

        public static void Warn(string msg)
        {
	        SharedLogger.Warn(msg);
        }

		public static void Discovery(string msg)
		{
		}

        public static void Handshake(string msg)
        {
	        SharedLogger.Debug("Handshake: " + msg);
        }
    }
}
