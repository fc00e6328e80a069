/*
 * Bitness options x32, x64 and Both, implicitly valued 0, 1 and 2.
 */
namespace NORRARO.Vridge.Transmission.Injection.LibDrop
{
    enum BitnessType
    {
        x32,
        x64,
        Both
    }
}
