/*
 * A data link to one phone: sending on a channel, waiting for a peer, dropping it, and handing
 * received events to a handler.
 */
using System;

namespace NORRARO.Vridge.Transmission.Communication
{
    internal interface IConnection
    {
        bool IsConnected { get; set; }

        void Send(byte[] data, ChannelId channel, bool forceReliable = false, int eccPercentage = 0);

        void StartListening();

        void DropConnection();

        event EventHandler OnConnected;

        Action<Event> OnPacketReceived { get; set; }
    }
}
