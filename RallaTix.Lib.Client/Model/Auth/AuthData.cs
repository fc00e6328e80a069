/*
 * Bundles a machine id with one way of authenticating for a license request. Each specific
 * constructor sets exactly one method property and leaves the others null. GetAuthEntity builds a
 * label from the first non-null method, checked in this order: credentials, redeemable code,
 * invoice id, then Steam ticket.
 */
using Newtonsoft.Json;
using RallaTix.Lib.Client.Crypto;

namespace RallaTix.Lib.Client.Model.Auth {
    public class AuthData {

        [JsonProperty]
        public string MachineId { get; set; }

        [JsonProperty]
        public CredentialAuthMethod CredentialAuthMethod { get; set; }

        [JsonProperty]
        public RedeemableCodeAuthMethod RedeemableCodeAuthMethod { get; set; }

        [JsonProperty]
        public InvoiceIdAuthMethod InvoiceIdAuthMethod { get; set; }

        [JsonProperty]
        public SteamAuthTicketAuthMethod SteamAuthTicketAuthMethod { get; set; }

        public AuthData(string machineId, CredentialAuthMethod credentialAuthMethod) {
            MachineId = machineId;
            CredentialAuthMethod = credentialAuthMethod;
        }

        public AuthData(string machineId, RedeemableCodeAuthMethod redeemableCodeAuthMethod) {
            MachineId = machineId;
            RedeemableCodeAuthMethod = redeemableCodeAuthMethod;
        }

        public AuthData(string machineId, InvoiceIdAuthMethod invoiceIdAuthMethod) {
            MachineId = machineId;
            InvoiceIdAuthMethod = invoiceIdAuthMethod;
        }

        public AuthData(string machineId, SteamAuthTicketAuthMethod steamAuthTicketAuthMethod) {
            MachineId = machineId;
            SteamAuthTicketAuthMethod = steamAuthTicketAuthMethod;
        }

        /// <summary>
        /// Leaves every method null, which GetAuthEntity reports as "unknown:unknown".
        /// </summary>
        public AuthData() {

        }

        /// <summary>
        /// If several methods are set, only the earliest in the order counts. For example,
        /// credentials plus a code gives "email:" followed by the hash. A Steam ticket yields a
        /// fixed label without any ticket data.
        /// </summary>
        public string GetAuthEntity() => CredentialAuthMethod != null ? "email:" + CredentialAuthMethod.EmailHash :
                                         RedeemableCodeAuthMethod != null ? "code:" + RedeemableCodeAuthMethod.RedeemableCode :
                                         InvoiceIdAuthMethod != null ? "invoice:" + InvoiceIdAuthMethod.InvoiceId :
                                         SteamAuthTicketAuthMethod != null ? "steam:user" : "unknown:unknown";

    }

}
