namespace NORRARO.Vridge.API.Server.Services.Interfaces
{
    // The endpoint kinds VridgeAPIServer keeps; each is a TcpResponderService.
    public interface IHeadTrackingService : IHasServiceStatus, IHasTCPEndpoint { }

    public interface IControllerService : IHasServiceStatus, IHasTCPEndpoint { }

    public interface IWindowOutputService : IHasServiceStatus, IHasTCPEndpoint { }

    public interface IInteropService : IHasServiceStatus, IHasTCPEndpoint { }
}
