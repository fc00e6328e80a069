namespace NORRARO.Vridge.API.Server.Services.Interfaces.RPC; 

// Interface to be implemented by multiple types that can be used as target to write logs to external sources
public interface ILogProxy
{
    /// <summary>
    /// Implementations forward each message to an outside target.
    /// </summary>
    void Debug(string msg);
    void Info(string msg);   
}
