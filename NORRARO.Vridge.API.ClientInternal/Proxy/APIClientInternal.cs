/*
 * Extends APIClient with the "Internal" identifier. It lazily creates one WindowOutputProxy on the
 * local window output port and one InteropProxy. Each proxy is built on first access and cached in
 * its field, so later calls return that same instance.
 */
using NORRARO.Vridge.API.ClientInternal.Proxy.WindowOutput;
using NORRARO.Vridge.API.Client.Proxy;
using NORRARO.Shared.Config;

namespace NORRARO.Vridge.API.ClientInternal.Proxy
{
    public class APIClientInternal : APIClient
    {
        public APIClientInternal() : base("Internal") { }
        public APIClientInternal(string ip) : base(ip, "Internal") { }

        private WindowOutputProxy windowOutputProxy;

        public WindowOutputProxy GetWindowOutputProxy()
        {
            // The ?? assignment runs the constructor only while the field is still null.
            return
                windowOutputProxy
                ?? (windowOutputProxy = new WindowOutputProxy($"tcp://localhost:{Endpoints.APIWindowOut}"));
        }


        private InteropProxy interopProxy;

        /// <summary>
        /// InteropProxy chooses its own localhost endpoint, so nothing is passed here.
        /// </summary>
        public InteropProxy InteropProxy
        {
            get { return interopProxy ?? (interopProxy = new InteropProxy()); }
        }
    }
}
