/*
 * Tracking source contract that raises TrackingUpdate with TrackingData, reports IsConnected, and
 * can reset its listeners.
 */
using System;
using NORRARO.Vridge.Transmission.Packets;

namespace NORRARO.Vridge.Transmission.IO.Interfaces
{
    interface ITrackingSource
    {
        event EventHandler<TrackingData> TrackingUpdate;

        bool IsConnected { get; }

        void ResetTrackingListeners();
    }
}
