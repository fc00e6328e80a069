/*
 * Reports an exception as an app crash through the diagnostic helper, then ends the process with a
 * fixed exit code.
 */
using System;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;

namespace NORRARO.Vridge.Transmission.Utils
{
    class ControlledCrash
    {
        public static void WithEnetInitError(Exception x)
        {
            DiagnosticHelper.HandleException(x, ProblemSeverity.FatalControlled);
            Environment.Exit(-100100);
        }
    }
}
