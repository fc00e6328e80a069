/*
 * Keeps one APIClientHelper, built on the first read of Instance and returned on every later read,
 * with the launcher's one web API client.
 */
namespace NORRARO.Vridge.Launcher.Utilities
{
    class APIClientHelper
    {
        static APIClientHelper instance;
        public static APIClientHelper Instance {
            get {
                if (instance == null) instance = new APIClientHelper();
                return instance;
            }
        }

        public NORRARO.WebAPI.Proxy.APIClient Client { get; } = new NORRARO.WebAPI.Proxy.APIClient();
    }
}
