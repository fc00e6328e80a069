/*
 * Fetches the free-promo info through the APIClient's unauthenticated GET, with the language
 * URL-encoded into the query.
 */
using System.Net;
using System.Threading.Tasks;
using NORRARO.WebAPI.Contracts;
using NORRARO.WebAPI.Contracts.DTO.Responses.Premium;
using NORRARO.WebAPI.Proxy.Exceptions;

namespace NORRARO.WebAPI.Proxy.Clients
{
    // Account-side calls the launcher makes (FreePromoService); null means no promo running.
    public class SecureClient : ClientBase
    {
        public SecureClient(APIClient api) : base(api)
        {
        }

        public async Task<FreePromoDTO> GetVridgeFreePromoInfo(string lang)
        {
            var resp = await API.GetAsync("Premium/GetVridgeFreePromoInfo/?lang=" + WebUtility.UrlEncode(lang));
            // 204 and 404 both give null. Any other non-success status throws, and only a success
            // body is parsed.
            if (resp.StatusCode == HttpStatusCode.NoContent || resp.StatusCode == HttpStatusCode.NotFound)
                return null;
            if (!resp.IsSuccessStatusCode)
                throw new APIClientException();
            return await resp.Content.ReadAsAsyncAndThrowIfNotRecognized<FreePromoDTO>();
        }
    }
}
