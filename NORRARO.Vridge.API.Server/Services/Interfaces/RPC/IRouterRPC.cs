/*
 * Remote-call surface for the streaming side. It exposes sub-handlers for window output, moonlight
 * and tracking, state queries about the mobile link and streaming, and commands that change output
 * or start and stop content.
 */
using System.Collections.Generic;
using SharpDX.Mathematics.Interop;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Requests;
using NORRARO.Vridge.API.ClientInternal.Messages.CyvovexVridgeInterop.Responses;
using NORRARO.Vridge.API.ClientInternal.Messages.WindowOutput.Responses;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC.Tracking;

namespace NORRARO.Vridge.API.Server.Services.Interfaces.RPC
{
    public interface IRouterRPC
    {

        IWindowOutput WindowOutput { get; }

        List<PhoneDefinition> ConnectableMobileDevices { get; }

        /// <summary>
        /// Reports the outcome as an InteropRepCode value for the caller to check.
        /// </summary>
        InteropRepCode SetOutputSettings(OutputSettings settings);
        void SendVrPacket(Packet packet);

        bool IsMobileLinkAlive { get; }

        bool IsStreaming { get; }

        /// <summary>
        /// Launch calls differ in what they return: a StartStatus here, a bool from StartGamewarp,
        /// nothing from StartSteamvr.
        /// </summary>
        StartStatus StartLegacyGame(string gamePath);

        void StartSteamvr();

        bool StartGamewarp();

        void StopStreaming();

        IMoonlightHandler MoonlightHandler { get; }

        ITrackingRouter Tracking { get; }
    }
}
