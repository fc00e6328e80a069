namespace NORRARO.Vridge.API.Server {
  using System;
  using System.Collections.Generic;
  using Exceptions;
  using Services;
  using Services.Interfaces;
  using Services.Interfaces.RPC;
  using Services.Internal;
  using Services.v1;
  using Services.v3;
  using VridgeInterop;
  using EndpointNames = NORRARO.Vridge.API.Client.EndpointNames;
  using HeadTrackingService = Services.v3.HeadTrackingService;

  public class VridgeAPIServer
  {
    internal ControlService                   Control { get; private set; }
    internal IHeadTrackingService             HeadTrackingService { get; private set; }
    internal IControllerService               ControllerService { get; private set; }
    internal IBroadcastService                BroadcastService { get; private set; }

    internal IHeadTrackingService             HeadTrackingServiceInternal { get; }
    internal IWindowOutputService             WindowOutputService { get; }
    public   MessagingService                Messenger { get; }
    internal IInteropService                  InteropService { get; }

    // Latest singleton created (there should really only ever be one singleton from any caller context)
    internal static VridgeAPIServer Instance;

    internal Dictionary<string, IHasTCPEndpoint> CurrentlyLoadedServices { get; } = new Dictionary<string, IHasTCPEndpoint>();

    public NORRARO.Vridge.API.Server.VridgeInterop.VridgeBridge Vridge;

    public VridgeAPIServer(ILogProxy logProxy, IRouterRPC router) {
      Logger.LogMethod                     = logProxy.Info;
      Instance                             = this;
      Vridge                               = new VridgeBridge(router);
      router.Tracking.Controllers.OnHapticPulse += (sender, pulse) => Vridge.Broadcasts.SendHapticPulse(pulse.controllerId, pulse.pulseDuration, pulse.pulseTimestamp);

      // Setup the internally only services
      WindowOutputService       = new WindowOutputService(this, "internal");
      InteropService            = new Services.Internal.InteropService(this, "internal");
      HeadTrackingServiceInternal = new Services.Internal.HeadTrackingServiceInternal(this, "internal");
      Messenger                   = new Services.Internal.MessagingService(this, "internal");
    }

    public void Start() {
      Control = new ControlService(this);
    }

    public IHasTCPEndpoint LoadTCPService(string serviceName, int version, string requestingAppName = null) {
      // A service killed on request closes its socket a moment after its reply: a new one is made once it is gone.
      if (CurrentlyLoadedServices.TryGetValue(serviceName, out var closing) && closing is Services.Base.TcpResponderService { IsKilled: true })
        System.Threading.SpinWait.SpinUntil(() => !CurrentlyLoadedServices.ContainsKey(serviceName), 1000);

      //if serice is loaded return it:

      // Check if service already exists and throw an ex saying its already been setup if we're creating a new service
      if (CurrentlyLoadedServices.ContainsKey(serviceName)) {

        // Only pre-existing services should receive requests where the requesting app name is null
        // (i.e. services apps internally use like the VridgeAPIServer's created control service)
        if (string.IsNullOrWhiteSpace(requestingAppName))
          throw new EndpointInUseException();

        // If this is an external service request then enforce that the requesting app matches the app that is using it
        if (requestingAppName != CurrentlyLoadedServices[serviceName].InUseBy)
          throw new EndpointInUseException();

        var loadedService = CurrentlyLoadedServices[serviceName];

        // Only broadcast services are able to be flexible with what API they are accessed by
        // all other services require the same version as it was first loaded by
        if (serviceName != EndpointNames.Broadcast) {
          if (loadedService.Version != version)
            throw new EndpointInUseException();
        }

        // Otherwise we can return the preexisting instance of what was or is a valid service!
        return loadedService;
      }

      // If service want's the head tracking service construct it's latest version (as long as it's supported!)
      // Note: It makes more sense to pass a context into the loadservice method but this is what we have
      // right now due to history so we branch out to the child implementing the service within VridgeAPIServer
      // instead
      if (serviceName == EndpointNames.HeadTracking && version.BetweenIncl(1, 3))
      {
        if (version < 3) HeadTrackingService = new Services.v1.HeadTrackingService(this);
        if (version == 3) HeadTrackingService = new HeadTrackingService(this, requestingAppName);

        CurrentlyLoadedServices.Add(EndpointNames.HeadTracking, HeadTrackingService);
        return HeadTrackingService;
      }

      else if (serviceName == EndpointNames.Controller && version.BetweenIncl(1, 3))
      {
        if (version == 1) ControllerService = new Services.v1.ControllerService(this);
        if (version == 2) ControllerService = new Services.v2.ControllerService(this);
        if (version == 3) ControllerService = new Services.v3.ControllerService(this, requestingAppName);

        CurrentlyLoadedServices.Add(EndpointNames.Controller, ControllerService);
        return ControllerService;
      }

      // Broadcast services have no version defaulting
      else if (serviceName == EndpointNames.Broadcast && version.BetweenIncl(2, 3))
      {
        BroadcastService = new Services.v3.BroadcastService(this, requestingAppName);
        CurrentlyLoadedServices.Add(EndpointNames.Broadcast, BroadcastService);
        return BroadcastService;
      }

      else throw new EndpointNotFoundException();
    }

    public void UnloadTCPService(string name) {

      if (!CurrentlyLoadedServices.ContainsKey(name))
        return;

      CurrentlyLoadedServices[name].Kill();
      CurrentlyLoadedServices.Remove(name);
    }
  }
}
