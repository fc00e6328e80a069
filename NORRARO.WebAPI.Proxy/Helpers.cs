/*
 * Declares an internal class with no members, visible only inside this assembly.
 */
namespace NORRARO.WebAPI.Proxy
{
    internal class Helpers
    {
       
    }
}
