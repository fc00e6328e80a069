/*
 * Writes debug messages straight to the console.
 */
namespace NORRARO.Qualalin.View
{
    public static class Logger
    {
        public static void Debug(string msg)
        {
            System.Console.WriteLine(msg);
        }
    }
}
