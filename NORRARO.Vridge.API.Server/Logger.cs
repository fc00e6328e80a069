/*
 * Debug forwards messages prefixed with "API: " to LogMethod, which must be set; non-DEBUG builds
 * drop the calls.
 */
namespace NORRARO.Vridge.API.Server {
  using System;
  using System.Diagnostics;

  public static class Logger {

    [Conditional("DEBUG")]
    public static void Debug(string msg) {
      LogMethod("API: "+msg);
    }

    public static Action<string> LogMethod { get; set; }
  }


}
