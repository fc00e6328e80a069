/*
 * Gives derived clients one APIClient instance, set once through the protected constructor.
 */
namespace NORRARO.WebAPI.Proxy.Clients
{
    public class ClientBase
    {
        internal readonly APIClient API;

        protected ClientBase(APIClient api)
        {
            API = api;
        }
    }
}
