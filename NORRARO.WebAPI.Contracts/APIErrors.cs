/*
 * Error codes the web API contracts share. Numbering starts at 1, so each later member counts up
 * from it (UNAVAILABLE is 2) and a default value of 0 names no member.
 */
namespace NORRARO.WebAPI.Contracts
{
    public enum APIErrors
    {
        SERVER_ERROR = 1,
        UNAVAILABLE,
        CONNECTION_FAILED,
        FORMAT_NOT_RECOGNIZED,
        BAD_REQUEST,
        TAKEN,
        NOT_FOUND,
        FORBIDDEN,
        BAD_CREDENTIALS,
        MAIL_NOT_CONFIRMED,
        InvalidModel,
        VersionMismatch,
        TokenTimeOut,
        API_ERR_PUBLISHER_INSUFFICIENT_RIGHTS,
        API_CONNECTION_SERVER_ERR,
        API_ERR_CLIENTSERVER_INCOMPATIBLE,
        API_ERR_NOBODY_OWNS_RESOURCE,
        API_ERR_INVALID_STEAMID,
        RemoteServerNonResponsive,
        RemoteServerTimeout,
        ConfigurationError,
        WrongUpdateChannel,
    }
}
