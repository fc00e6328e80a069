/*
 * Checks selected assemblies as they load: once its handler is attached to the domain's
 * AssemblyLoad event, every assembly loaded afterwards is matched by simple name, and a listed one
 * that fails strong-name signature verification ends the process at once with a fixed exit code.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace NORRARO.Vridge.Transmission
{
    class AssemblySecurity
    {

        /// <summary>
        /// Exact simple names, compared case-sensitively by List.Contains.
        /// </summary>
        private static readonly List<string> AssembliesToVerify = new List<string>() { "NORRARO.Shared.Config" };


        [DllImport("mscoree.dll")]
        public static extern bool StrongNameSignatureVerificationEx([MarshalAs(UnmanagedType.LPWStr)] string wszFilePath, byte dwInFlags, ref byte pdwOutFlags);

        public static void CurrentDomain_AssemblyLoad(object sender, AssemblyLoadEventArgs args) 
        {
            var assembly = args.LoadedAssembly;
            var name = assembly.GetName().Name;

            if (!AssembliesToVerify.Contains(name))
                return;

            if (!VerifyStrongSignature(assembly))
                Environment.Exit(-1564);
        }

        static bool VerifyStrongSignature(Assembly assembly)
        {
            byte flags = 0;
            // Only the return value decides the result; the output flags are never read.
            return StrongNameSignatureVerificationEx(assembly.Location, 1, ref flags);
        }
    }
}
