/*
 * Four message categories, numbered 0 to 3 in declaration order.
 */
namespace NORRARO.Vridge.Launcher.Global
{
    public enum MessageType
    {
        INFORMATION,
        WARNING,
        ERROR,
        SUCCESS
    }
}
