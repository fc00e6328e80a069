/*
 * Declares a no-argument callback for running out of memory and the states a peer passes through.
 */
using System.Runtime.CompilerServices;

namespace NORRARO.Vridge.Transmission.Communication
{
    public delegate void NoMemoryCallback();

    public enum PeerState
    {
        /// <summary>
        /// Set to -1 so it stays apart from Disconnected at 0.
        /// </summary>
        Uninitialized = -1,
        Disconnected = 0,
        Connecting = 1,
        AcknowledgingConnect = 2,
        ConnectionPending = 3,
        ConnectionSucceeded = 4,
        Connected = 5,
        DisconnectLater = 6,
        Disconnecting = 7,
        AcknowledgingDisconnect = 8,
        Zombie = 9
    }
}
