/*
 * Prefixes every message with the mouse-and-keyboard integration label and passes errors and info
 * lines on to SharedLogger.
 */
using NORRARO.Vridge.SharedUtils;

namespace NORRARO.Vridge.Controllers.MouseKeyboard
{
    public static class Logger
    {
        private const string IntegrationName = "Mouse+Keyboard integration: ";

        public static void Error(string error)
        {
            SharedLogger.Error(IntegrationName + error);
        }

        public static void Info(string info)
        {
            SharedLogger.Info(IntegrationName + info);
        }
    }
}
