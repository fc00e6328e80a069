/*
 * Records when each controller last reported through ControllerRouter. A timer that first fires
 * five seconds after construction, then every second, reports any controller silent for more than
 * five seconds back to the router. The report marks it Deactivated with identity orientation and
 * zero position, velocity and acceleration. KeepAlive writes entries from the router's threads and
 * Tick checks and removes them on the timer thread, both under a lock on the dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using NORRARO.Vridge.API.Client.Messages.BasicTypes;
using NORRARO.Vridge.API.Client.Messages.OpenVR;
using NORRARO.Vridge.API.Client.Messages.v3;
using NORRARO.Vridge.API.Client.Messages.v3.Controller;

namespace NORRARO.Vridge.Transmission.IO.Processing.Tracking
{
    internal class ControllerWatchdog
    {
        private const int TimeoutSec = 5;

        /// <summary>
        /// Snapshot of one controller's last report; LastSeen is set from DateTime.Now when it is
        /// built.
        /// </summary>
        private struct State
        {
            public readonly int Id;
            public readonly TrackedDeviceStatus Status;
            public readonly HeadRelation HeadRelation;
            public readonly HandType HandType;
            public readonly DateTime LastSeen;
            public readonly VRControllerState_t InputState;

            public State(int id, int status, VRControllerState_t state, HeadRelation headRelation, HandType handType)
            {
                Id = id;
                Status = (TrackedDeviceStatus) status;
                HandType = handType;
                HeadRelation = headRelation;
                InputState = state;
                LastSeen = DateTime.Now;
            }

            /// <summary>
            /// With one-second ticks, a controller is reported between about five and six seconds
            /// after its last KeepAlive.
            /// </summary>
            public bool IsTimedOut =>
                LastSeen.AddSeconds(TimeoutSec) < DateTime.Now;
        }

        private readonly Dictionary<int, State> controllerStates;
        private readonly ControllerRouter controllerRouter;
        private readonly Timer watchdogTimer;

        /// <summary>
        /// These arrays are shared by every timeout report and handed to the router as they are.
        /// </summary>
        private readonly float[] identityQuaternion = { 0, 0, 0, 1 };
        private readonly float[] threeZeroes = { 0, 0, 0 };
        private readonly double[] threeDoubleZeroes = { 0, 0, 0 };

        public ControllerWatchdog(ControllerRouter controllerRouter)
        {
            controllerStates = new Dictionary<int, State>();
            // Due time 5000 ms, then a 1000 ms period.
            watchdogTimer = new Timer(Tick, null, TimeoutSec*1000, 1000);
            this.controllerRouter = controllerRouter;
        }

        public void KeepAlive(int controllerId, int status, VRControllerState_t inputState, HeadRelation headRelation, HandType handType)
        {
            lock (controllerStates)
                controllerStates[controllerId] = new State(controllerId, status, inputState, headRelation, handType);
        }

        private void Tick(object timerState)
        {
            // The values are copied with ToList so that entries can be removed inside the loop. The
            // lock keeps KeepAlive on the tracking thread from refreshing an entry while it is
            // checked and removed.
            lock (controllerStates)
                foreach (var state in controllerStates.Values.ToList())
                    if (state.IsTimedOut)
                    {
                        // The router call runs KeepAlive again on this same thread, which
                        // re-inserts the entry. The Remove after it is what actually drops the id.
                        // The last input state, head relation and hand are reused, and the router
                        // ignores the report if the controller is already inactive.
                        controllerRouter.UpdateControllerData(state.Id, (int)TrackedDeviceStatus.Deactivated, identityQuaternion, threeZeroes, state.InputState, threeDoubleZeroes, threeDoubleZeroes, state.HeadRelation, state.HandType);
                        controllerStates.Remove(state.Id);
                    }
        }
    }
}
