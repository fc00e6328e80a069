/*
 * Keeps one APIClientHelper, built on the first read of Instance and returned on every later read.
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
    }
}
