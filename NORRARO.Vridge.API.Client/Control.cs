/*
 * Defines the shapes and code tables of the JSON control protocol. A client fills a
 * RequestEndpoint with a request code and ProtocolVersion, and the control endpoint answers with
 * an EndpointCreated whose Code says whether the endpoint was loaded and whose Port says where to
 * connect. Reply codes and endpoint states share one table, and BasicTypes.ResponseCode takes its
 * InUse value from it, so both read 2 for an endpoint in use.
 */
using System.Collections.Generic;

namespace NORRARO.Vridge.API.Client.Messages
{
    /// <summary>Request codes of the JSON control protocol, and reply codes of the controller endpoint.</summary>
    public static class RequestCode
    {
        public const int RequestController = 0;
        public const int RequestEndpoint = 1;
        public const int RequestStatus = 2;
        public const int ShutdownAPI = 255;
    }

    /// <summary>Task types of a controller request.</summary>
    public static class RequestTypes
    {
        /// <summary>
        /// VridgeRemote.Dispose sends this as a controller request's TaskType to let the controller
        /// endpoint go.
        /// </summary>
        public const int End = 255;
    }
}

namespace NORRARO.Vridge.API.Client.Messages.Control
{
    public class BaseControlMessage
    {
        public int ProtocolVersion { get; set; }
    }

    public class ControlRequestHeader : BaseControlMessage
    {
        public int Code { get; set; }
    }

    public class ControlResponseHeader
    {
        public int Code { get; set; }

        /// <summary>
        /// These instances are shared, so changing their Code would alter every later reply built
        /// from them.
        /// </summary>
        public static readonly ControlResponseHeader ResponseServerOutdated = new ControlResponseHeader { Code = Responses.ResponseCode.ServerOutdated };
        public static readonly ControlResponseHeader ResponseNotAvailable = new ControlResponseHeader { Code = Responses.ResponseCode.NotAvailable };
        public static readonly ControlResponseHeader ResponseInUse = new ControlResponseHeader { Code = Responses.ResponseCode.InUse };
    }
}

namespace NORRARO.Vridge.API.Client.Messages.Control.Requests
{
    public class RequestEndpoint : ControlRequestHeader
    {
        public string RequestedEndpointName { get; set; }
        public string RequestingAppName { get; set; }
    }
}

namespace NORRARO.Vridge.API.Client.Messages.Control.Responses
{
    /// <summary>Codes of control replies and endpoint states (0 waiting/available, 1 blocked, 2 running/in use).</summary>
    public static class ResponseCode
    {
        public const int OK = 0;
        public const int NotAvailable = 1;
        public const int InUse = 2;
        public const int ServerOutdated = 3;
    }

    public class EndpointStatus
    {
        /// <summary>
        /// Code starts at 0, which the ResponseCode table reads as waiting or available.
        /// </summary>
        public EndpointStatus(string name) { Name = name; }
        public string Name { get; set; }
        public int Code { get; set; }
    }

    public class APIStatus
    {
        public List<EndpointStatus> Endpoints { get; set; }
    }

    public class EndpointCreated : ControlResponseHeader
    {
        public int Port { get; set; }
        public int TimeoutSec { get; set; }
    }
}

namespace NORRARO.Vridge.API.Client.Messages.BasicTypes
{
    public static class ResponseCode
    {
        public const int Available = 0;
        /// <summary>
        /// Both tables read 2 as in use, so a status code from either table compares equal.
        /// </summary>
        public const int InUse = Control.Responses.ResponseCode.InUse;
    }

    /// <summary>Hand a controller is meant for; values follow OpenVR's controller roles.</summary>
    public enum HandType
    {
        Left = 1,
        Right = 2
    }
}
