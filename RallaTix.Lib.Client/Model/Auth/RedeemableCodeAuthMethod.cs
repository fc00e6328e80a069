/*
 * Carries a redeemable code as the credential. GetAuthEntity shows it as "code:" followed by the
 * code itself, unhashed.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RallaTix.Lib.Client.Model.Auth {
    public class RedeemableCodeAuthMethod {

        [JsonProperty]
        public string RedeemableCode { get; set; }

        public RedeemableCodeAuthMethod(string redeemableCode) {
            RedeemableCode = redeemableCode;
        }

    }

}
