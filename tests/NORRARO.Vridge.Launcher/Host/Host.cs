// The launcher's process as the tests run it, where WPF does not run: it calls one static method
// of an assembly (the tests' jobs through the launcher's service) and ends, whatever threads are
// left, with 0 when it returns, 1 when it throws. Usage: Host.exe ASSEMBLY TYPE METHOD
using System;
using System.Reflection;

namespace Tests.Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            try
            {
                Assembly.LoadFrom(args[0]).GetType(args[1], true).GetMethod(args[2]).Invoke(null, null);
                Environment.Exit(0);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine(e.InnerException);
                Environment.Exit(1);
            }
        }
    }
}
