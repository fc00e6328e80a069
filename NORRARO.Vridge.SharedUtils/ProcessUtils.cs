using System;
using System.Diagnostics;
using System.Management;

namespace NORRARO.Vridge.SharedUtils
{
    public static class ProcessUtils
    {
        /// <summary>
        /// The process that started this one, as WMI's Win32_Process tells; null once it has exited.
        /// </summary>
        public static Process GetParentProcess()
        {
            var query = "SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = " + Process.GetCurrentProcess().Id;
            using (var searcher = new ManagementObjectSearcher(query))
                foreach (ManagementObject o in searcher.Get())
                {
                    try { return Process.GetProcessById((int)(uint)o["ParentProcessId"]); }
                    catch (ArgumentException) { return null; }
                }
            return null;
        }
    }
}
