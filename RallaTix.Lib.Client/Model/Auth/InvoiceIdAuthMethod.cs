/*
 * Carries an invoice id as the credential. GetAuthEntity labels it "invoice:" followed by the id.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RallaTix.Lib.Client.Model.Auth {
    public class InvoiceIdAuthMethod {

        [JsonProperty]
        public string InvoiceId { get; set; }

        public InvoiceIdAuthMethod(string invoiceId) {
            InvoiceId = invoiceId;
        }

    }

}
