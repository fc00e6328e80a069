/*
 * Wraps one HttpClient that the three endpoint clients share: each is built with this instance and
 * calls back into its Get and Post methods. Every request goes through Send, which adds the bearer
 * header only for authorised calls and turns transport failures into APIClientException.
 * UpdateRequested and LogOutRequested are raised only by RequestUpdate and RequestLogOut, and this
 * class does not act on them itself.
 */
namespace NORRARO.WebAPI.Proxy
{
    using System;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;
    using Clients;
    using Exceptions;
    using NORRARO.Shared.Config;
    using WebAPI.Contracts;

    // Transport of the web-API clients: HttpClient on Settings.ServerBaseAddress (or NORRARO_API_URL),
    // sending the API-version headers and, on the authorised calls, the bearer token of LoginToken.
    public class APIClient
    {
        private readonly HttpClient http;

        public LoginToken Token { get; set; }
        public PublicClient Public { get; }
        public SecureClient Secure { get; }
        public PublisherClient Publisher { get; }
        /// <summary>
        /// False when no token is set or the token has expired. Authorised calls check this before
        /// anything is sent.
        /// </summary>
        public bool IsLoggedIn => Token != null && !Token.IsExpired;

        public event EventHandler UpdateRequested;
        public event EventHandler LogOutRequested;

        public APIClient()
        {
            http = new HttpClient { BaseAddress = new Uri(Environment.GetEnvironmentVariable("NORRARO_API_URL") ?? Settings.ServerBaseAddress) };
            // Both version headers carry the same ClientVersion value.
            http.DefaultRequestHeaders.Add(Settings.HeaderAPIVersion, Settings.ClientVersion);
            http.DefaultRequestHeaders.Add(Settings.HeaderVersion, Settings.ClientVersion);
            Public = new PublicClient(this);
            Secure = new SecureClient(this);
            Publisher = new PublisherClient(this);
        }

        public Task<HttpResponseMessage> GetAsync(string relUrl) => Send(new HttpRequestMessage(HttpMethod.Get, relUrl), false);
        public Task<HttpResponseMessage> GetAsyncAuthorized(string relUrl) => Send(new HttpRequestMessage(HttpMethod.Get, relUrl), true);
        public Task<HttpResponseMessage> PostAsync(string relUrl, object body) => Send(Post(relUrl, body), false);
        public Task<HttpResponseMessage> PostAsyncAuthorized(string relUrl, object body) => Send(Post(relUrl, body), true);

        public void RequestUpdate() => UpdateRequested?.Invoke(this, EventArgs.Empty);
        public void RequestLogOut() => LogOutRequested?.Invoke(this, EventArgs.Empty);

        private static HttpRequestMessage Post(string relUrl, object body) =>
            new HttpRequestMessage(HttpMethod.Post, relUrl) { Content = new ObjectContent(body?.GetType() ?? typeof(object), body, new System.Net.Http.Formatting.JsonMediaTypeFormatter()) };

        private async Task<HttpResponseMessage> Send(HttpRequestMessage request, bool authorized)
        {
            if (authorized)
            {
                // The token is checked locally, so an expired token never reaches the server and
                // the caller gets TokenTimeOut instead.
                if (!IsLoggedIn)
                    throw new APIClientException(APIErrors.TokenTimeOut);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token.Token);
            }
            try
            {
                return await http.SendAsync(request).ConfigureAwait(false);
            }
            catch (HttpRequestException ex)
            {
                // Only HttpRequestException is wrapped. Non-success status codes still come back
                // as responses for the caller to check.
                throw new APIClientException(APIErrors.CONNECTION_FAILED, ex);
            }
        }
    }
}
