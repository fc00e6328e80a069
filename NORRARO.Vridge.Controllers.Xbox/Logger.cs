/*
 * Prefixes each message with the integration name and forwards errors and info to the shared
 * logger.
 */
using SharedLogger = NORRARO.Vridge.SharedUtils.SharedLogger;

namespace NORRARO.Vridge.Controllers.Xbox
{
    public static class Logger
    {
        private const string IntegrationName = "Xbox integration: ";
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
