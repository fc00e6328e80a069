/*
 * Runs a NetMQ request/reply socket on its own above-normal-priority thread. StartTCP binds the
 * address and starts SocketLoop, which answers frames until a receive or send times out or Kill
 * sets isKilled. A one-byte zero frame gets a one-byte zero reply without reaching the subclass;
 * every other frame goes to GetResponseForRequest, and a null result sends nothing. When the loop
 * ends it unbinds and disposes the socket, then removes the service from VridgeAPIServer.Instance
 * by Status.Name. If RestartOnFailure is true, it then calls StartTCP again on the same address.
 */
using System;
using System.Threading;
using NetMQ;
using NetMQ.Sockets;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;
using NORRARO.Vridge.API.Server.Services.Interfaces;

namespace NORRARO.Vridge.API.Server.Services.Base
{
    public abstract class TcpResponderService : TcpService, IHasTCPEndpoint
    {
        protected ResponseSocket Socket;
        protected bool isKilled;
        public bool IsKilled => isKilled;
        
        private string endpointAddress;
        
        /// <summary>
        /// Limits both the wait for a request and the keep-alive reply; a client silent for this
        /// many seconds ends the loop and unloads the service.
        /// </summary>
        public abstract int TimeoutSec { get; }
        public abstract int Port { get; }
        public abstract int Version { get; }
        public bool IsPublic { get; protected set; }
        
        protected VridgeAPIServer Server { get; }

        protected abstract byte[] GetResponseForRequest(byte[] frame);
        
        public string LocalAddress { get; protected set; }
        public EndpointStatus Status { get; protected set; }

        protected virtual bool RestartOnFailure => false;

        /// <summary>
        /// A new byte array is zero-filled, so the keep-alive reply is the single byte 0x00.
        /// </summary>
        private byte[] keepAliveResponse = new byte[1];
        
        protected TcpResponderService(VridgeAPIServer server, string requestingAppName) : base(requestingAppName)
        {
            Server = server;
        }
        
        public void StartTCP(string addr)
        {
            endpointAddress = addr.Replace("localhost", "*");
            Socket = new ResponseSocket();
            Socket.Bind(endpointAddress);
            var run = new Thread(SocketLoop) { Priority = ThreadPriority.AboveNormal };
            run.Start();
        }

        public virtual void Kill()
        {
            isKilled = true;
            Socket?.Dispose();
        }

        private void SocketLoop()
        {
            while (!isKilled)
            {
                // Receive frame response
                if (!Socket.TryReceiveFrameBytes(TimeSpan.FromSeconds(TimeoutSec), out var frame))
                    break;
                // Kill can run during the receive wait, so the flag is checked again before the
                // frame is used.
                if (isKilled) break;
                
                // 0x00 - keep-alive
                if (frame.Length == 1 && frame[0] == 0)
                {
                    if (!Socket.TrySendFrame(TimeSpan.FromSeconds(TimeoutSec), keepAliveResponse, false))
                        break;
                    continue;
                }
                
                // Send response
                var responseFrame = GetResponseForRequest(frame);
                // Unlike the keep-alive reply, this send passes no timeout.
                if (responseFrame != null && !Socket.TrySendFrame(responseFrame))
                    break;
            }
            if (isKilled) Thread.Sleep(100); // lets the reply to a kill request leave before the socket closes
            if (Socket?.IsDisposed == false) Socket.Unbind(endpointAddress); // Kill may have closed it already
            Socket?.Dispose();
            VridgeAPIServer.Instance.UnloadTCPService(Status.Name);
            if (RestartOnFailure)
                StartTCP(endpointAddress);
        }
    }
}
