/*
 * Provides three public static string fields, each set to text matching its own field name.
 */
namespace NORRARO.Vridge.API.ClientInternal
{
    public static class EndpointNamesInternal
    {
        public static string WindowOutput = "WindowOutput";
        public static string Interop = "Interop";
        public static string HeadTrackingInternal = "HeadTrackingInternal";
    }
}
