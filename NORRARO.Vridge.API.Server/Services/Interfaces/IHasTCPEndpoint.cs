/*
 * TCP endpoint contract that TcpResponderService meets, taking InUseBy from TcpService and using
 * Kill to close the socket.
 */
using System;

namespace NORRARO.Vridge.API.Server.Services.Interfaces
{
    public interface IHasTCPEndpoint
    {
        string LocalAddress { get; }
        
        string InUseBy { get; }
        int TimeoutSec { get; }
        int Port { get; }
        int Version { get; }
        void Kill();
    }
}
