/*
 * Base for services that push messages out over a NetMQ publisher socket instead of answering
 * requests. A subclass calls StartTCP once to create and bind the socket, then publishes through
 * Send, and Kill disposes the socket.
 */
using NetMQ;
using NetMQ.Sockets;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;

namespace NORRARO.Vridge.API.Server.Services.Base
{
    /// <summary>
    /// Real TCP publisher service that can publish messages through a tcp socket.
    /// </summary>
    public abstract class TcpPublisherService : TcpService
    {
        protected VridgeAPIServer Server { get; }

        #region Public Properties
        public EndpointStatus Status { get; protected set; }


        /// <summary>
        /// Null until StartTCP runs, so Send must not be called before it.
        /// </summary>
        protected PublisherSocket Socket;
        #endregion

        #region Construction
        /// <summary>
        /// Basic constructor.
        /// </summary>
        protected TcpPublisherService(VridgeAPIServer server, int timeoutSec, string requestingAppname) : base(requestingAppname)
        {
            Server = server;
        }

        public void StartTCP(string endpointAddress, bool remotelyAvailable = true)
        {
            Socket = new PublisherSocket();
            Socket.Bind(remotelyAvailable ? endpointAddress.Replace("localhost", "*") : endpointAddress);
        }
        #endregion

        public virtual void Kill()
        {
            Socket?.Dispose();
        }

        #region Private Functions
        protected void Send(string topic, byte[] bytes)
        {
            // The topic goes in its own leading frame, so subscribers can filter on it and receive
            // the payload as the second frame.
            Socket.SendMoreFrame(topic).SendFrame(bytes);
        }
        #endregion
    }
}
