namespace NORRARO.WebAPI.Proxy.Exceptions
{
    using WebAPI.Contracts;

    public class APIClientException : System.Exception
    {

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

        public override string ToString()
        {
            return GetHumanReadableError() + System.Environment.NewLine + StackTrace;
        }

        private string GetHumanReadableError()
        {
            switch (Error)
            {
                case APIErrors.ServerError: return "Server error";
                case APIErrors.ConnectionFailed: return "Connection failed";
                case APIErrors.ServerResponseNotRecognized: return "Server response not recognized. Try updating your application.";
                case APIErrors.BadRequest: return "Bad request";
                case APIErrors.NotUnique: return "Value was not unique";
                case APIErrors.NotFound: return "Not found";
                case APIErrors.Forbidden: return "Forbidden";
                case APIErrors.BadCredentials: return "Bad credentials";
                default: return "Unknown error";
            }
        }
    }
}
