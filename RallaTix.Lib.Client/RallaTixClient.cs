/*
 * Sends license requests as JSON to a REST endpoint and turns the reply into a LicenseResponse.
 * The base address comes from the RALLATIX_API_URL environment variable or a built-in default.
 * Transport failures and empty replies become RallaTixException.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using RestSharp;
using RallaTix.Lib.Client.Crypto;
using RallaTix.Lib.Client.Model;
using RallaTix.Lib.Client.Model.Auth;

namespace RallaTix.Lib.Client {
    public class RallaTixClient {

        /// <summary>
        /// The environment variable is read once, when each instance is created.
        /// </summary>
        public RestClient Client { get; } = new RestClient(Environment.GetEnvironmentVariable("RALLATIX_API_URL") ?? "https://webapi.vendor.example/api/");

        public RallaTixClient(string userAgent) {
            Client.AddDefaultHeader("User-Agent", userAgent);
        }

        public async Task<LicenseResponse> GetLicense(AuthData auth) {
            var request = new RestRequest("licenses", Method.Post);
            request.AddJsonBody(new LicenseRequest{ AuthData = auth });
            var response = await Client.ExecuteAsync(request);
            // A 401 reply is still parsed, so whatever status its body carries reaches the caller
            // as a LicenseResponse instead of as an exception.
            if (response.IsSuccessStatusCode || response.StatusCode == HttpStatusCode.Unauthorized) {
                if (response.Content != null) {
                    return JsonConvert.DeserializeObject<LicenseResponse>(response.Content);
                } else {
                    throw new RallaTixException("REQ_ERR_NO_CONTENT");
                }
            } else {
                // Any other status becomes a code built from the status name, for example
                // REQ_ERR_NotFound.
                throw new RallaTixException($"REQ_ERR_{response.StatusCode}");
            }
        }

    }

}
