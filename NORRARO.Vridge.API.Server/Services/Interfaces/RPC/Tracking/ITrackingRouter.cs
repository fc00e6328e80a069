/*
 * Contract grouping head and controller routers with yaw offsets from recentering and from the
 * API. It is disposable as a whole.
 */
using System;

namespace NORRARO.Vridge.API.Server.Services.Interfaces.RPC.Tracking; 

public interface ITrackingRouter : IDisposable
{
    IHeadRouter Head { get; }
    IControllerRouter Controllers { get; }

    float RecenterYawOffset { get; }
    float ApiYawOffset { get; }

    void Recenter();
    void SetYawApiOffset(byte[] requestData);
    void ResetYawApiOffset();
    void MoveToHeadSpace(float[] pose);
}
