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
    }
}
