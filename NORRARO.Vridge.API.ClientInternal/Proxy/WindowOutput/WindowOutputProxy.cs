/*
 * Turns two window-output calls into requests sent through the base class and returns the
 * service's WindowOutputResponse. One call passes a texture handle and the other passes only a
 * request code.
 */
using System;
using NORRARO.Vridge.API.Client.Proxy;
using NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Requests;
using NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Responses;

namespace NORRARO.Vridge.API.ClientInternal.Proxy.WindowOutput
{
    public class WindowOutputProxy : ClientProxyBasePB
    {
        public WindowOutputProxy(string endpointAddress, bool keepAlive = false) : base(endpointAddress, keepAlive)
        {
        }

        /// <summary>
        /// The handle goes into the request unchanged, and the request code is left to that
        /// constructor.
        /// </summary>
        public WindowOutputResponse RequestFrame(IntPtr sharedTexHandle)
        {

            return base.SendMessage<WindowOutputResponse>(new WindowOutputRequest
                (sharedTexHandle), 100000);
        }

        /// <summary>
        /// The request carries only the specs code, so no texture handle is sent.
        /// </summary>
        public WindowOutputResponse RequestTextureSpecs()
        {
            WindowOutputRequest request =
                new WindowOutputRequest(WindowOutputRequestCode.RequestTextureSpecs);

            return base.SendMessage<WindowOutputResponse>(request , 100000);
        }
    }
}
