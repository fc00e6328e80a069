/*
 * Two working modes, with Standalone as 0 and Controlled as 1.
 */
namespace NORRARO.Vridge.Transmission.IO
{
    public enum WorkingMode
    {
        Standalone = 0, Controlled = 1
    }
}
