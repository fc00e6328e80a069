/*
 * Runs the API server's control channel. A dedicated thread binds a NetMQ reply socket on the
 * control port and reads one JSON request at a time. Each request is first read only for its
 * protocol version, then read again as a request header and routed by request code. A status
 * request gets the endpoint list; an endpoint request asks the server for a TCP service and
 * replies with where to reach it. A reply socket must answer each received message once before the
 * next receive, so every branch ends in one send, and failures fall back to the outdated-server
 * reply.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using NetMQ;
using NetMQ.Sockets;
using Newtonsoft.Json;
using NORRARO.Shared.Config;
using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.API.Client.Helpers;
using NORRARO.Vridge.API.Client.Messages;
using NORRARO.Vridge.API.Client.Messages.Control;
using NORRARO.Vridge.API.Client.Messages.Control.Requests;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;
using NORRARO.Vridge.API.Server.Exceptions;

namespace NORRARO.Vridge.API.Server.Services
{
    public class ControlService
    {
        private readonly VridgeAPIServer server;
        private ResponseSocket controlSocket;
        /// <summary>
        /// Reused for every status reply. Its endpoint list is cleared and rebuilt on each request.
        /// </summary>
        private readonly APIStatus currentStatus;
        
        /// <summary>
        /// The outer loop only rebinds when the inner loop is left by an exception, and nothing
        /// decrements this counter.
        /// </summary>
        private int restartAttempts = 10;

        /// <summary>
        /// Ignoring missing members lets the header parse succeed on any JSON object whose extra
        /// fields the base header does not declare, so request shapes from other versions still
        /// yield a ProtocolVersion.
        /// </summary>
        JsonSerializerSettings serializerSettings = new JsonSerializerSettings{
            NullValueHandling = NullValueHandling.Ignore,
            MissingMemberHandling = MissingMemberHandling.Ignore
        };
        public ControlService(VridgeAPIServer server)
        {
            this.server = server;
            currentStatus = new APIStatus
            {
                Endpoints = new List<EndpointStatus>()
            };

            // The thread is created with default settings, so it is a foreground thread. It starts
            // as soon as the service is constructed.
            var controlThread = new Thread(ControlLoop);
            controlThread.Start();
        }

        public void ControlLoop()
        {
            while (restartAttempts > 0)
            {
                // Before a rebind, the previous socket is closed and disposed so the port is free
                // again.
                controlSocket?.Close();
                controlSocket?.Dispose();
                controlSocket = new ResponseSocket();
                // Binds on all interfaces, not only loopback.
                controlSocket.Bind($"tcp://*:{Endpoints.APIControlPort}");

                while (true)
                {
                    // Blocks until a request arrives. The reply to it must be sent before this is
                    // called again.
                    var reqStr = controlSocket.ReceiveFrameString();
                    try
                    {
                        var hdr = JsonConvert.DeserializeObject<BaseControlMessage>(reqStr, serializerSettings);
                        HandleControlRequest(reqStr, hdr.ProtocolVersion);
                    }
                    catch (Exception)
                    {
                        // Empty or malformed message, or a request that failed before its reply
                        controlSocket.SendAsJson(ControlResponseHeader.ResponseServerOutdated);
                    }

                }
            }
        }

        private void HandleControlRequest(string reqStr, int version)
        {
            // Versions accepted by BetweenIncl(1, 3) share one handler. Any other version gets the
            // outdated reply.
            if (version.BetweenIncl(1, 3))
            {
                var msg = JsonConvert.DeserializeObject<ControlRequestHeader>(reqStr);
                HandleControlRequestV1_3(reqStr, msg);
            }
            else
            {
                // Command not understood - server V3, client v2 or lower
                controlSocket.SendAsJson(ControlResponseHeader.ResponseServerOutdated);
            }
        }

        private void HandleControlRequestV1_3(string reqStr, ControlRequestHeader msg)
        {
            // Status request
            if (msg.Code == RequestCode.RequestStatus)
            {
                ReplyStatusV1_3();
            }

            // Load endpoint request
            else if (msg.Code == RequestCode.RequestEndpoint)
            {
                // Version 1 and 2 clients get the older reply that carries a full address. Later
                // versions get a reply with a bare port, and their requesting app name is passed
                // to the server.
                if (msg.ProtocolVersion.BetweenIncl(1, 2))
                {
                    HandleEndpointRequestV1_2(JsonConvert.DeserializeObject<NORRARO.VridgeAPI.Client.PreviousVersions.Messages.Control.Requests.v1_2.RequestEndpoint>(reqStr));
                    return;
                }
                HandleEndpointRequestV3(JsonConvert.DeserializeObject<NORRARO.Vridge.API.Client.Messages.Control.Requests.RequestEndpoint>(reqStr));
                
            }

            // Command not understood - client newer than this server
            else
            {
                controlSocket.SendAsJson(ControlResponseHeader.ResponseServerOutdated);
            }

            return;
        }

        private void ReplyStatusV1_3()
        {
            currentStatus.Endpoints.Clear();
            // Head tracking and controller are marked InUse when the server has a service loaded
            // under that name. Otherwise they keep the code EndpointStatus starts with. Broadcast
            // is always added with that starting code. The order is always head tracking,
            // controller, broadcast.
            currentStatus.Endpoints.Add(server.CurrentlyLoadedServices.ContainsKey(EndpointNames.HeadTracking) ? new EndpointStatus(EndpointNames.HeadTracking)
            {
                Code = ResponseCode.InUse
            } : new EndpointStatus(EndpointNames.HeadTracking));
            currentStatus.Endpoints.Add(server.CurrentlyLoadedServices.ContainsKey(EndpointNames.Controller) ? new EndpointStatus(EndpointNames.Controller)
            {
                Code = ResponseCode.InUse
            } : new EndpointStatus(EndpointNames.Controller));
            currentStatus.Endpoints.Add(new EndpointStatus(EndpointNames.Broadcast));
            var str = JsonConvert.SerializeObject(currentStatus, Formatting.Indented);
            // Sent as a raw indented JSON frame rather than through SendAsJson.
            controlSocket.SendFrame(str);
        }

        /// <summary>
        /// Only the two caught exception types produce a reply here. Any other exception escapes without a
        /// send, and ControlLoop replies.
        /// </summary>
        private void HandleEndpointRequestV3(NORRARO.Vridge.API.Client.Messages.Control.Requests.RequestEndpoint req)
        {
            try
            {
                Logger.LogMethod($"Spawning endpoint: {req.RequestedEndpointName}");
                // LoadTCPService either returns the endpoint or throws. The returned port and
                // timeout go into the reply.
                var endpoint = this.server.LoadTCPService(req.RequestedEndpointName, req.ProtocolVersion, req.RequestingAppName);

                controlSocket.SendAsJson(new EndpointCreated
                {
                    Code = ResponseCode.OK,
                    Port = endpoint.Port,
                    TimeoutSec = endpoint.TimeoutSec
                });
            }
            catch (Exceptions.EndpointNotFoundException)
            {
                controlSocket.SendAsJson(ControlResponseHeader.ResponseNotAvailable);
            }
            catch (EndpointInUseException)
            {
                controlSocket.SendAsJson(ControlResponseHeader.ResponseInUse);
            }
        }
        private void HandleEndpointRequestV1_2(NORRARO.VridgeAPI.Client.PreviousVersions.Messages.Control.Requests.v1_2.RequestEndpoint req)
        {
            try
            {
                Logger.LogMethod($"Spawning endpoint: {req.RequestedEndpointName}");
                // Version 1 and 2 requests carry no app name, so null is passed.
                var endpoint = server.LoadTCPService(req.RequestedEndpointName, req.ProtocolVersion, null);

                // These clients receive the endpoint's full local address instead of a port.
                controlSocket.SendAsJson(new NORRARO.VridgeAPI.Client.PreviousVersions.Messages.Control.Responses.v1_2.EndpointCreated
                {
                    Code = ResponseCode.OK,
                    EndpointAddress = endpoint.LocalAddress,
                    TimeoutSec = endpoint.TimeoutSec
                });
            }
            catch (Exceptions.EndpointNotFoundException)
            {
                controlSocket.SendAsJson(ControlResponseHeader.ResponseNotAvailable);
            }
            catch (EndpointInUseException)
            {
                controlSocket.SendAsJson(ControlResponseHeader.ResponseInUse);
            }
        }
    }
}
