/*
 * Three states, Initializing, Running and Finished, implicitly numbered 0, 1 and 2.
 */
namespace NORRARO.Vridge.Transmission.Injection
{
    public enum VridgeState
    {
        Initializing,
        Running,
        Finished
    }
}
