/*
 * Contract for routing controller state. Callers push a controller's pose, buttons, motion and
 * hand hints by id, in one of two pose forms. They request haptic pulses by id. Controllers can
 * also be updated from a head pose.
 */
using System;
using NORRARO.Vridge.API.Client.Messages.BasicTypes;
using NORRARO.Vridge.API.Client.Messages.OpenVR;
using NORRARO.Vridge.API.Client.Messages.v3.Controller;

namespace NORRARO.Vridge.API.Server.Services.Interfaces.RPC.Tracking; 

public interface IControllerRouter
{
    /// <summary>
    /// Raised with the controller id, pulse duration and pulse timestamp of a haptic pulse.
    /// </summary>
    event EventHandler<(int controllerId, ushort pulseDuration, uint pulseTimestamp)> OnHapticPulse;
    void UpdateControllerData(
        int controllerId,
        int status,
        float[] orientation,
        float[] position,
        VRControllerState_t buttonState,
        double[] velocity,
        double[] acceleration,
        HeadRelation headRelation,
        HandType suggestedHand,
        double? timestamp = null,
        double? poseTimeOffset = null, 
        bool isStickyAutoUpdate = false,
        int controllerType = 0);
    
    /// <summary>
    /// Takes a single orientation matrix in place of the separate orientation and position arrays,
    /// and has no sticky or controller type options.
    /// </summary>
    void UpdateControllerData(
        int controllerId,
        int status,
        float[] orientationMatrix,
        VRControllerState_t buttonState,
        double[] velocity,
        double[] acceleration,
        HeadRelation headRelation,
        HandType suggestedHand,
        double? timestamp = null,
        double? poseTimeOffset = null);

    void SendHapticPulse(int controllerId, ushort pulseDuration, uint pulseTimestamp);
    /// <summary>
    /// Updates controllers from the given head pose pair.
    /// </summary>
    void SendStickyControllers(IPosePair finalPose);
}
