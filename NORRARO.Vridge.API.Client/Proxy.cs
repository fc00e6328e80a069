using System;
using System.IO;
using System.Threading;
using NetMQ;
using NetMQ.Sockets;
using Newtonsoft.Json;
using NORRARO.Shared.Config;
using NORRARO.Vridge.API.Client.Messages;
using NORRARO.Vridge.API.Client.Messages.Control.Requests;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;

namespace NORRARO.Vridge.API.Client.Proxy
{
    /// <summary>Client of the JSON control endpoint.</summary>
    public class APIClient
    {
        public const int ProtocolVersion = 3;
        private const int ControlTimeoutMs = 3000;

        public string Ip { get; }
        public string AppName { get; }

        public APIClient(string appName) : this("localhost", appName) { }

        public APIClient(string ip, string appName)
        {
            Ip = ip;
            AppName = appName;
        }

        /// <summary>Asks the control endpoint to load an endpoint; returns the reply.</summary>
        public EndpointCreated RequestEndpoint(string endpointName)
        {
            using (var socket = new RequestSocket())
            {
                socket.Connect($"tcp://{Ip}:{Endpoints.APIControlPort}");
                socket.SendFrame(JsonConvert.SerializeObject(new RequestEndpoint
                {
                    Code = RequestCode.RequestEndpoint,
                    ProtocolVersion = ProtocolVersion,
                    RequestedEndpointName = endpointName,
                    RequestingAppName = AppName
                }));
                if (!socket.TryReceiveFrameString(TimeSpan.FromMilliseconds(ControlTimeoutMs), out var reply))
                    throw new TimeoutException("Control endpoint did not answer");
                return JsonConvert.DeserializeObject<EndpointCreated>(reply);
            }
        }
    }

    /// <summary>Protobuf request/reply client of one endpoint.</summary>
    public class ClientProxyBasePB : IDisposable
    {
        private static readonly byte[] KeepAliveFrame = { 0 };
        private readonly string endpointAddress;
        private readonly object sync = new object();
        private readonly System.Threading.Timer keepAliveTimer;
        private RequestSocket socket;

        public bool AutoRestartOnTimeout { get; set; }

        public ClientProxyBasePB(string endpointAddress, bool keepAlive = false)
        {
            this.endpointAddress = endpointAddress;
            Connect();
            if (keepAlive)
                keepAliveTimer = new System.Threading.Timer(_ => SendKeepAlive(), null, 1000, 1000);
        }

        private void Connect()
        {
            socket?.Dispose();
            socket = new RequestSocket();
            socket.Connect(endpointAddress);
        }

        private void SendKeepAlive()
        {
            // An exchange in flight keeps the link alive itself. Waiting for it would hold a pool thread,
            // and on Mono NetMQ's socket I/O completes on the pool's few threads.
            if (!Monitor.TryEnter(sync))
                return;
            // An exception leaving a timer callback would end the process.
            try { Exchange(KeepAliveFrame, 1000); }
            catch (Exception) { }
            finally { Monitor.Exit(sync); }
        }

        private byte[] Exchange(byte[] frame, int timeoutMs)
        {
            socket.SendFrame(frame);
            if (socket.TryReceiveFrameBytes(TimeSpan.FromMilliseconds(timeoutMs), out var reply))
                return reply;
            // A request socket that missed its reply cannot send again: rebuild it for the next call.
            Connect();
            throw new TimeoutException($"No reply from {endpointAddress} within {timeoutMs} ms");
        }

        public T SendMessage<T>(object request, int timeoutMs)
        {
            using (var ms = new MemoryStream())
            {
                ProtoBuf.Serializer.NonGeneric.Serialize(ms, request);
                byte[] reply;
                lock (sync)
                    reply = Exchange(ms.ToArray(), timeoutMs);
                using (var rs = new MemoryStream(reply))
                    return ProtoBuf.Serializer.Deserialize<T>(rs);
            }
        }

        public virtual void Dispose()
        {
            keepAliveTimer?.Dispose();
            lock (sync)
                socket?.Dispose();
        }
    }
}
