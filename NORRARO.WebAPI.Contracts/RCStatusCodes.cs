namespace NORRARO.WebAPI.Contracts
{
    public class RCStatusCodes
    {
        //These codes must not match existing HTTP codes
        public const int ServerErrorWithMessage = 546;
    }
}
