/*
 * Handles exceptions raised by public methods of proxy clients. An APIClientException from a
 * ClientBase instance becomes a request to the application: an update for a version mismatch, or a
 * logout for an expired token. Any other API error, and every exception that is not an
 * APIClientException, is thrown again.
 */
using System;
using PostSharp.Aspects;
using PostSharp.Extensibility;
using NORRARO.WebAPI.Contracts;
using NORRARO.WebAPI.Proxy.Clients;
using NORRARO.WebAPI.Proxy.Exceptions;

namespace NORRARO.WebAPI.Proxy.Attributes
{
    [Serializable]
    [MulticastAttributeUsage(MulticastTargets.Method, TargetMemberAttributes = MulticastAttributes.Public)]
    internal class CyvoVexAPIAttribute : OnAsyncMethodBoundaryAspect
    {
        public override void OnException(MethodExecutionArgs args)
        {
            // Fetch APIClientException from exception object
            APIClientException APIError = args.Exception as APIClientException;
            if (APIError != null)
            {
                // Accept error and proceed if client is ClientBase (Necessary for re-instantiating broken clients)
                ClientBase client = args.Instance as ClientBase;
                // An APIClientException from an instance that is not a ClientBase reaches neither
                // throw in this method.
                if (client != null)
                {
                    switch (APIError.Error)
                    {
                        // Version mismatch should request an update
                        case APIErrors.VersionMismatch:
                            // Neither handled case throws from this method; its only action is the
                            // request made through client.API.
                            client.API.RequestUpdate();
                            break;

                        // Token Error Should get a new token
                        case APIErrors.TokenTimeOut:
                            client.API.RequestLogOut();
                            break;

                        // Rethrow any other API error
                        default:
                            throw APIError;
                    }
                }
            }

            // Proceed as usual for non-APIClientExceptions
            else
            {
                throw args.Exception;
            }
        }
    }
}
