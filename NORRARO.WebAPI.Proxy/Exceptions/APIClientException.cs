/*
 * Defines an exception that carries an APIErrors value alongside the usual message and inner
 * exception. Every constructor sets the message to the enum name. HumanReadableError and ToString
 * both map that value to fixed English text through one switch.
 */
namespace NORRARO.WebAPI.Proxy.Exceptions
{
    using WebAPI.Contracts;

    public class APIClientException : System.Exception
    {
        /// <summary>
        /// Chains to the error constructor, so an exception created with no arguments reports
        /// SERVER_ERROR.
        /// </summary>
        public APIClientException() : this(APIErrors.SERVER_ERROR)
        {
        }

        public APIClientException(APIErrors err) : base(err.ToString())
        {
            this.Error = err;
        }

        public APIClientException(APIErrors err, System.Exception inner) : base(err.ToString(), inner)
        {
            this.Error = err;
        }


        public APIErrors Error { get; set; }

        public string HumanReadableError
        {
            get
            {
                return GetHumanReadableError();
            }
        }

        /// <summary>
        /// Replaces the default text with the mapped error text plus the stack trace, so the inner
        /// exception does not appear here.
        /// </summary>
        public override string ToString()
        {
            return GetHumanReadableError() + System.Environment.NewLine + StackTrace;
        }

        /// <summary>
        /// Any value with no case here falls to "Unknown error", while the Message property still
        /// holds the enum name.
        /// </summary>
        private string GetHumanReadableError()
        {
            switch (Error)
            {
                case APIErrors.SERVER_ERROR: return "Server error";
                case APIErrors.CONNECTION_FAILED: return "Connection failed";
                case APIErrors.FORMAT_NOT_RECOGNIZED: return "Server response not recognized. Try updating your application.";
                case APIErrors.BAD_REQUEST: return "Bad request";
                case APIErrors.TAKEN: return "Value was not unique";
                case APIErrors.NOT_FOUND: return "Not found";
                case APIErrors.FORBIDDEN: return "Forbidden";
                case APIErrors.BAD_CREDENTIALS: return "Bad credentials";
                default: return "Unknown error";
            }
        }
    }
}
