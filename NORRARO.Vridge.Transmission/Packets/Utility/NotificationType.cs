/*
 * Notifications the PC shows on the phone; IntParam of TrialTimeRemaining holds the minutes left.
 */
namespace NORRARO.Vridge.Transmission.Packets.Utility
{
    public enum NotificationType
    {
        TrialTimeRemaining = 1,
        TrialEnded = 2
    }
}
