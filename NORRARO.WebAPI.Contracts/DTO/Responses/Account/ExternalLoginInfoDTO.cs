/*
 * Lists a user's current external logins and flags that say whether a password is set and whether
 * a remove button should be shown.
 */
using System.Collections.Generic;

namespace NORRARO.WebAPI.Contracts.DTO.Responses.Account
{
    public class ExternalLoginInfoDTO
    {
        public IList<ExternalLoginProvider> CurrentLogins { get; set; }
        public bool HasPasswordSet { get; set; }
        public bool ShowRemoveButton { get; set; }
    }

    /// <summary>
    /// One external login, made of the provider name and that provider's key for the user.
    /// </summary>
    public sealed class ExternalLoginProvider
    {
        public string LoginProvider { get; set; }
        public string ProviderKey { get; set; }
    }
}
