/*
 * Request body posted to the licenses endpoint, with the AuthData as its only property.
 */
using Newtonsoft.Json;
using RallaTix.Lib.Client.Model.Auth;

namespace RallaTix.Lib.Client.Model {
    public class LicenseRequest {

        [JsonProperty]
        public AuthData AuthData { get; set; }

    }

}
