using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text;
using NLog;
using NLog.Config;
using NLog.Layouts;
using NLog.Targets;
using NLog.Targets.Wrappers;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using LogLevel = NLog.LogLevel;


namespace NORRARO.Vridge.SharedUtils
{
  [SuppressMessage("ReSharper", "ParameterOnlyUsedForPreconditionCheck.Local")]
  public class SharedLogger
  {
    private static Logger logger = null; //initial null will be changed do don't make it readonly
    private static readonly string logFileName = "VridgeNew.log";
    private static LogLevel currentLevel = LogLevel.Off;

    /// <summary>
    /// Not synchronized; concurrent Periodic calls from several threads can race on this
    /// dictionary.
    /// </summary>
    private static readonly Dictionary<string, long> periodicLogCounters = new Dictionary<string, long>();

    static SharedLogger()
    {
      // Step 1. Create configuration object 
      var config = new LoggingConfiguration();

      // Step 2. Create targets and add them to the configuration 
      var fileTarget = new FileTarget();
      // Writes are queued and flushed on a background thread, so the newest lines may be lost if
      // the process is killed.
      var asyncTarget = new AsyncTargetWrapper(fileTarget);
      config.AddTarget("file", asyncTarget);

      // Step 3. Set target properties 
      var newLevel = LogLevel.Debug;
      currentLevel = newLevel;

      // One log file per process name, under Logs in the application base directory.
      fileTarget.FileName = "${basedir}/Logs/${processname}.log";
      fileTarget.Layout = "${date:format=HH\\:mm\\:ss.fff} [${level} - ${processname}]: ${message}";
      fileTarget.Encoding = Encoding.UTF8;
      fileTarget.Header  = "${date} Session started";
      fileTarget.Footer = "${date} Session ended";
      
      // Step 4. Define rules
      var loggingRule = new LoggingRule("*", newLevel, asyncTarget);
      config.LoggingRules.Add(loggingRule);

      // Step 5. Activate the configuration
      LogManager.Configuration = config;  // needed now since .Reconfigure() might be called only later (ut ug)
      logger = LogManager.GetCurrentClassLogger();
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    internal static void Configure(bool verbose, bool writeToConsole) {
      SetVerbose(verbose);
      WriteToConsole(writeToConsole);
    }

    public static void Fatal(string msg) => logger.Fatal(msg);

    public static void Error(string message) => logger.Error(message);

    public static void Warn(string message) => logger.Warn(message);

    public static void Info(string message) => logger.Info(message);

    public static void Debug(string message) => logger.Debug(message);

    [Conditional("DEBUG")]
    public static void Verbose(string message) => logger.Debug(message);

    /// <summary>
    /// Debug message, printed on the first call with a given tag and then once every <paramref name="period"/> calls with that tag
    /// </summary>
    /// <param name="msg">Message to print</param>
    /// <param name="period">How frequently repeating debug messages should be printed (number of calls)</param>
    /// <param name="tag">Optional. Custom tag to use. By default equal to caller method name</param>
    public static void Periodic(string msg, int period = 60, [CallerMemberName] string tag = "") {
      if (!periodicLogCounters.ContainsKey(tag)) {
        periodicLogCounters.Add(tag, 0);
      }

      // The counter starts at 0, so the first call logs; with period 60, calls 1, 61, 121 and so
      // on are logged. A period of 0 throws.
      if (periodicLogCounters[tag]++ % period == 0) {
        Debug(msg);
      }
    }

    public static void Exception(Exception x, string extraMessage = null, bool reportIt = false) {
      if (extraMessage != null) {
        logger.Error(x, extraMessage);
      }
      else {
        logger.Error(x);
      }

      if (reportIt) {
        DiagnosticHelper.HandleException(x, ProblemSeverity.Warning, null);
      }
    }

    /// <summary>
    /// Only enables the new level on existing rules; levels enabled earlier stay on.
    /// </summary>
    public static void SetVerbose(bool val) {
      // Logging is suspended while rules change; it is resumed below.
      LogManager.DisableLogging();
      currentLevel = val ? LogLevel.Trace : LogLevel.Debug;
      foreach (var rule in LogManager.Configuration.LoggingRules) {
        rule.EnableLoggingForLevel(currentLevel);
      }
      LogManager.EnableLogging();
    }

    public static void WriteToConsole(bool val = true) {
      LogManager.DisableLogging();
      var cfg = LogManager.Configuration;
      var appConsole = cfg.FindTargetByName("console");
      var rules = LogManager.Configuration.LoggingRules;

      if (val && appConsole == null) {
        var consoleTarget = new ColoredConsoleTarget();
        cfg.AddTarget("console", consoleTarget);
        consoleTarget.Layout = "${date:format=HH\\:mm\\:ss.fff} [${level}]: ${message}";

        // The console rule starts from the current level, so call SetVerbose before this, as
        // Configure does.
        var loggingRule = new LoggingRule("*", currentLevel, consoleTarget);
        cfg.LoggingRules.Add(loggingRule);
      }
      else if (!val && appConsole != null) {
        cfg.RemoveTarget("console");
      }

      LogManager.EnableLogging();

    }


    public static void Temp(string msg)
    {
      Debug(msg);
    }
  }
}
