/*
 * Wraps the server's account and update endpoints, sending each request through the API object
 * inherited from ClientBase. Register and the two email checks POST a DTO built from their
 * arguments, while the update methods issue GETs. Each method waits for one response and turns its
 * status code into a value or an APIClientException. Different endpoints use different success
 * codes, so each method checks its own set of codes. The methods share no state beyond the API
 * object, and no method has to be called before another.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using NORRARO.WebAPI.Contracts;
using NORRARO.WebAPI.Contracts.DTO.Requests;
using NORRARO.WebAPI.Contracts.DTO.Responses;
using NORRARO.WebAPI.Contracts.DTO.Responses.Updater;
using NORRARO.WebAPI.Proxy.Attributes;
using NORRARO.WebAPI.Proxy.Exceptions;

namespace NORRARO.WebAPI.Proxy.Clients
{
    public class PublicClient : ClientBase
    {
        /// <summary>
        /// Hands the shared APIClient to ClientBase, which exposes it here as API.
        /// </summary>
        public PublicClient(APIClient api) : base(api)
        {
        }

        [UserNotLogged]
        public async Task<UserInfoDTO> Register(UserInfoDTO userEntity, string password)
        {
            // The password travels in the same request body as the user details.
            var request = new RegistrationDTO { User = userEntity, Password = password };

            HttpResponseMessage httpResponse = await API.PostAsync("Account/Register", request);
            // Only 201 Created counts as success here; any other 2xx code falls through to the
            // generic exception.
            if (httpResponse.StatusCode == HttpStatusCode.Created)
            {
                return await httpResponse.Content.ReadAsAsync<UserInfoDTO>();
            }
            else if (httpResponse.StatusCode == HttpStatusCode.BadRequest)
            {
                // A 400 is reported as an invalid model, so the caller sees a typed error instead
                // of a false result.
                throw new APIClientException(APIErrors.InvalidModel);
            }
            else if (httpResponse.StatusCode == HttpStatusCode.Conflict)
            {
                // A 409 means the server rejected the registration as taken.
                throw new APIClientException(APIErrors.TAKEN);
            }
            else
            {
                throw new APIClientException();
            }
        }

        [UserNotLogged]
        public async Task<bool> CheckIfEmailFree(string email)
        {
            var request = new EmailDTO { Email = email };
            HttpResponseMessage httpResponse = await API.PostAsync("Account/CheckIfEmailFree/", request);
            // The endpoint signals availability through status codes rather than a body: 202 means
            // free and 406 means taken.
            if (httpResponse.StatusCode == HttpStatusCode.Accepted)
            {
                return true;
            }
            else if (httpResponse.StatusCode == HttpStatusCode.NotAcceptable)
            {
                return false;
            }
            else
            {
                // Any other code, including other 2xx codes, is an error rather than an answer.
                throw new APIClientException();
            }
        }

        [UserNotLogged]
        public async Task<bool> ForgotPassword(string email)
        {
            var request = new EmailDTO { Email = email };
            HttpResponseMessage httpResponse = await API.PostAsync("Account/ForgotPassword/", request);
            // Any 2xx code counts as success, unlike the exact-code checks in the methods above.
            if (httpResponse.IsSuccessStatusCode)
            {
                return true;
            }
            else if (httpResponse.StatusCode == HttpStatusCode.BadRequest)
            {
                // A 400 becomes false, so the caller can tell a rejected email apart from a failed
                // call.
                return false;
            }
            else
            {
                throw new APIClientException();
            }
        }

        [Obsolete]
        public async Task<string> GetUpdaterFeed()
        {
            HttpResponseMessage response = await API.GetAsync("System/GetUpdaterFeed");
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsyncAndThrowIfNotRecognized<string>();
            }
            else
            {
                throw new APIClientException();
            }
        }

        public async Task<UpdateInfoDTO> GetUpdaterInfo(string channel, string customName, string version)
        {
            // Blank values are left unchanged, and ToUpper uses the current culture; for example,
            // "beta" becomes "BETA".
            if (!string.IsNullOrWhiteSpace(channel)) channel = channel.ToUpper();
            if (!string.IsNullOrWhiteSpace(customName)) customName = customName.ToUpper();

            // A null channel or name is formatted as nothing, so "beta", null, "1.2" gives
            // "?channel=BETA&name=&clientVersion=1.2".
            HttpResponseMessage response = await API.GetAsync(string.Format("Update/GetUpdaterFeed/?channel={0}&name={1}&clientVersion={2}", channel, customName, version));
            if (response.IsSuccessStatusCode)
            {
                return await response.Content.ReadAsAsyncAndThrowIfNotRecognized<UpdateInfoDTO>();
            }
            else
            {
                throw new APIClientException();
            }
        }
    }
}
