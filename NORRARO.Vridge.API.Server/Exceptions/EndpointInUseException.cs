/*
 * Exception type with no message or state beyond the base Exception.
 */
using System;

namespace NORRARO.Vridge.API.Server.Exceptions
{
    public class EndpointInUseException : Exception
    {
        public EndpointInUseException()
        {
            
        }
    }
}
