/*
 * Holds the raw licence file (Config/service.bin) read at a standalone start. It only keeps the
 * bytes; DRM reads and checks the same file itself.
 */
namespace NORRARO.Vridge.Transmission.Status
{
    internal static class ExternalStatusTracker
    {
        private static byte[] servicesData;

        public static void SetServicesData(byte[] data)
        {
            servicesData = data;
        }
    }
}
