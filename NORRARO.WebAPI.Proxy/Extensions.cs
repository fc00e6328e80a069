/*
 * Adds an HttpContent extension that deserializes a body and turns a null result or any read
 * failure into a FORMAT_NOT_RECOGNIZED APIClientException.
 */
namespace NORRARO.WebAPI.Proxy
{
    using Exceptions;
    using System;
    using System.Net.Http;
    using System.Threading.Tasks;
    public static class Extensions
    {
        public static async Task<T> ReadAsAsyncAndThrowIfNotRecognized<T>(this HttpContent content)
        {
            try
            {
                var result = await content.ReadAsAsync<T>();

                if (result != null)
                    return result;

                throw new APIClientException(WebAPI.Contracts.APIErrors.FORMAT_NOT_RECOGNIZED);
            }
            catch (Exception ex)
            {
                // The null-result exception thrown above is also caught here, so callers receive
                // it as the inner exception of a new one.
                throw new APIClientException(WebAPI.Contracts.APIErrors.FORMAT_NOT_RECOGNIZED, ex);
            }
        }


    }
}
