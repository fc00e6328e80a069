/*
 * Implements the RPC log proxy interface, forwarding info messages to Logger.
 */
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC;

namespace NORRARO.Vridge.Transmission.Diagnostic
{
	public class LoggerProxy : ILogProxy
	{
		public void Debug(string msg)
		{
		}

		public void Info(string msg)
		{
			Logger.Info(msg);
		}
	}
}
