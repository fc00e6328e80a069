/*
 * Server reply holding a status and, on success, a signed CryptoMessage whose payload comes out
 * through Extract.
 */
using Newtonsoft.Json;
using RallaTix.Lib.Client.Crypto;

namespace RallaTix.Lib.Client.Model {
    public class LicenseResponse {

        [JsonProperty]
        public LicenseResult Status { get; set; }

        [JsonProperty]
        public CryptoMessage SignedLicenseContainer { get; set; }

        public LicenseResponse(CryptoMessage signedLicenseContainer) {
            Status = LicenseResult.Ok;
            SignedLicenseContainer = signedLicenseContainer;
        }

        /// <summary>
        /// Leaves SignedLicenseContainer null, so callers must check Status before extracting.
        /// </summary>
        public LicenseResponse(LicenseResult status) {
            Status = status;
        }

        public LicenseResponse() {

        }

    }

}
