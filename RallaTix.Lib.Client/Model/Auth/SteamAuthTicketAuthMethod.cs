/*
 * Carries an app id and a hex ticket string; it has no constructor, so both are set through
 * properties.
 */
using Newtonsoft.Json;

namespace RallaTix.Lib.Client.Model.Auth {
    public class SteamAuthTicketAuthMethod {

        public const string Identity = "CyvovexSteamApi";

        [JsonProperty]
        public int AppId { get; set; }

        [JsonProperty]
        public string TicketHex { get; set; }

    }

}
