/*
 * Wraps the server's publisher endpoints. Each method sends one authorized GET or POST through the
 * API client inherited from ClientBase. On success it reads the body into the expected type. On
 * failure it turns the status code into an APIClientException carrying an APIErrors code. A 403
 * Forbidden maps to insufficient publisher rights in every method, and any status a method does
 * not map falls through to API_CONNECTION_SERVER_ERR.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using NORRARO.WebAPI.Contracts;
using NORRARO.WebAPI.Contracts.DTO;
using NORRARO.WebAPI.Contracts.DTO.Requests;
using NORRARO.WebAPI.Contracts.DTO.Responses.Publisher;
using NORRARO.WebAPI.Proxy.Attributes;
using NORRARO.WebAPI.Proxy.Exceptions;

namespace NORRARO.WebAPI.Proxy.Clients
{
    /// <summary>
    /// Holds no fields of its own; every request goes through the API member reached via the base
    /// class.
    /// </summary>
    public class PublisherClient : ClientBase
    {
        /// <summary>
        /// The APIClient is passed to the ClientBase constructor, and the methods below reach it
        /// through API.
        /// </summary>
        public PublisherClient(APIClient api) : base(api)
        {
            
        }

        [PublisherClientAsyncCallDefault]
        public async Task<PublisherGameHeaderListDTO> GetMyPublishedGames()
        {
            HttpResponseMessage resp = await API.GetAsyncAuthorized("Publisher/GetMyGames");

            if (resp.IsSuccessStatusCode)
            {
                // Unlike the other getters, reading is not wrapped in try/catch here, so an
                // unreadable body surfaces as whatever ReadAsAsyncAndThrowIfNotRecognized throws
                // rather than as API_ERR_CLIENTSERVER_INCOMPATIBLE.
                return await resp.Content.ReadAsAsyncAndThrowIfNotRecognized<PublisherGameHeaderListDTO>();
            }
            else
            {
                // Only 403 gets its own error here, so a 404, 400 or 500 all become
                // API_CONNECTION_SERVER_ERR below.
                if (resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new APIClientException(APIErrors.API_ERR_PUBLISHER_INSUFFICIENT_RIGHTS);
                }

                //net work fault or other server connection issue
                throw new APIClientException(APIErrors.API_CONNECTION_SERVER_ERR);
            }
        }

        [PublisherClientAsyncCallDefault]
        public async Task<string> GetWriteAccessForGameVersionSet(int gameId, string versionName)
        {

            WriteAccessForVersionSetDTO dto = new WriteAccessForVersionSetDTO()
            {
                GameId = gameId,
                VersionName = versionName
            };

            HttpResponseMessage resp = await API.PostAsyncAuthorized("Publisher/SecureWriteAccessForGameVersionSet/", dto);

            if (resp.IsSuccessStatusCode)
            {
                // Any exception while reading a successful response is rewrapped as
                // API_ERR_CLIENTSERVER_INCOMPATIBLE with the original as inner exception, so
                // callers see one error code for body mismatches.
                try
                {
                    return await resp.Content.ReadAsAsyncAndThrowIfNotRecognized<string>();
                }
                catch (Exception e)
                {
                    throw new APIClientException(APIErrors.API_ERR_CLIENTSERVER_INCOMPATIBLE, e);
                }
            }
            else
            {
                // Mapping: 403 becomes insufficient rights, 404 becomes nobody owns resource, and
                // 400 becomes API_ERR_INVALID_STEAMID; anything else, e.g. 500 or 401, becomes the
                // connection error.
                if (resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new APIClientException(APIErrors.API_ERR_PUBLISHER_INSUFFICIENT_RIGHTS);
                }
                else if (resp.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new APIClientException(APIErrors.API_ERR_NOBODY_OWNS_RESOURCE);
                }
                else if (resp.StatusCode == HttpStatusCode.BadRequest)
                {
                    throw new APIClientException(APIErrors.API_ERR_INVALID_STEAMID);
                }

                //network fault or other server connection issue
                throw new APIClientException(APIErrors.API_CONNECTION_SERVER_ERR);
            }
        }

        [PublisherClientAsyncCallDefault]
        public async Task<WriteAccessGrantForGameVersionSet> GetWriteAccessForGameVersionSetId(int gvsId)
        {
            // The id is concatenated into the path with no client-side check, e.g. gvsId 42 gives
            // Publisher/GetWriteAccessForGameVersionSetId/42 and -1 gives .../-1.
            HttpResponseMessage resp = await API.GetAsyncAuthorized("Publisher/GetWriteAccessForGameVersionSetId/" + gvsId);

            if (resp.IsSuccessStatusCode)
            {
                try
                {
                    // Yields a WriteAccessGrantForGameVersionSet object, where the POST variant
                    // above yields a plain string.
                    return await resp.Content.ReadAsAsyncAndThrowIfNotRecognized<WriteAccessGrantForGameVersionSet>();
                }
                catch (Exception e)
                {
                    throw new APIClientException(APIErrors.API_ERR_CLIENTSERVER_INCOMPATIBLE, e);
                }
            }
            else
            {
                // Same status mapping as GetWriteAccessForGameVersionSet, including 400 to
                // API_ERR_INVALID_STEAMID.
                if (resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new APIClientException(APIErrors.API_ERR_PUBLISHER_INSUFFICIENT_RIGHTS);
                }
                else if (resp.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new APIClientException(APIErrors.API_ERR_NOBODY_OWNS_RESOURCE);
                }
                else if (resp.StatusCode == HttpStatusCode.BadRequest)
                {
                    throw new APIClientException(APIErrors.API_ERR_INVALID_STEAMID);
                }

                //network fault or other server connection issue
                throw new APIClientException(APIErrors.API_CONNECTION_SERVER_ERR);
            }
        }

        [PublisherClientAsyncCallDefault]
        public async Task<string> GetReadAccessForGameVersionSet(int gameId, string versionName)
        {
            // Reuses WriteAccessForVersionSetDTO as the request body, so only the endpoint path
            // distinguishes read from write access.
            WriteAccessForVersionSetDTO dto = new WriteAccessForVersionSetDTO()
            {
                GameId = gameId,
                VersionName = versionName
            };

            HttpResponseMessage resp = await API.PostAsyncAuthorized("Publisher/SecureReadAccessForGameVersionSet/", dto);

            if (resp.IsSuccessStatusCode)
            {
                try
                {
                    return await resp.Content.ReadAsAsyncAndThrowIfNotRecognized<string>();
                }
                catch (Exception e)
                {
                    throw new APIClientException(APIErrors.API_ERR_CLIENTSERVER_INCOMPATIBLE, e);
                }
            }
            else
            {
                // There is no BadRequest branch here, so a 400 that the write variant reports as
                // API_ERR_INVALID_STEAMID ends up as API_CONNECTION_SERVER_ERR.
                if (resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new APIClientException(APIErrors.API_ERR_PUBLISHER_INSUFFICIENT_RIGHTS);
                }
                else if (resp.StatusCode == HttpStatusCode.NotFound)
                {
                    throw new APIClientException(APIErrors.API_ERR_NOBODY_OWNS_RESOURCE);
                }

                //network fault or other server connection issue
                throw new APIClientException(APIErrors.API_CONNECTION_SERVER_ERR);
            }

        }

        [PublisherClientAsyncCallDefault]
        public async Task<List<string>> GetVersionSetsForGame(int id)
        {
            // The game id is appended to the path as in GetWriteAccessForGameVersionSetId, and a
            // successful body is read as a list of strings.
            HttpResponseMessage resp = await API.GetAsyncAuthorized("Publisher/GetVersionSetsForGame/" + id);

            if (resp.IsSuccessStatusCode)
            {
                try
                {
                    return await resp.Content.ReadAsAsyncAndThrowIfNotRecognized<List<string>>();
                }
                catch (Exception e)
                {
                    throw new APIClientException(APIErrors.API_ERR_CLIENTSERVER_INCOMPATIBLE, e);
                }
            }
            else
            {
                // Only 403 is mapped, so a 404 for an unknown game id also becomes the connection
                // error.
                if (resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new APIClientException(APIErrors.API_ERR_PUBLISHER_INSUFFICIENT_RIGHTS);
                }

                //network fault or other server connection issue
                throw new APIClientException(APIErrors.API_CONNECTION_SERVER_ERR);
            }
        }

        [PublisherClientAsyncCallDefault]
        public async Task BeginUpload(GameManifestDTO manifest)
        {
            // The whole manifest is posted as the body; a successful response carries nothing to
            // read, so the method just returns.
            HttpResponseMessage resp = await API.PostAsyncAuthorized("Publisher/BeginUpload", manifest);

            if (!resp.IsSuccessStatusCode)
            {
                if (resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    //User not registered as publisher
                    throw new APIClientException(APIErrors.API_ERR_PUBLISHER_INSUFFICIENT_RIGHTS);
                }

                //network fault or other server connection issue or some other unexpected fault
                throw new APIClientException(APIErrors.API_CONNECTION_SERVER_ERR);
            }
        }

        [PublisherClientAsyncCallDefault]
        public async Task FinishUpload(GameManifestDTO manifest)
        {
            // Mirrors BeginUpload against the FinishUpload endpoint, with the same manifest type
            // and the same 403 and fallback mapping.
            HttpResponseMessage resp = await API.PostAsyncAuthorized("Publisher/FinishUpload", manifest);

            if (!resp.IsSuccessStatusCode)
            {
                if (resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    throw new APIClientException(APIErrors.API_ERR_PUBLISHER_INSUFFICIENT_RIGHTS);
                }

                //network fault or other server connection issue or some other unexpected fault
                throw new APIClientException(APIErrors.API_CONNECTION_SERVER_ERR);
            }
        }
    }
}
