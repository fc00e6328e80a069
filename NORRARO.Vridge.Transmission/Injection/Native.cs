/*
 * Declares the kernel32 MoveFileEx import together with its combinable flag bits.
 */
using System;
using System.Runtime.InteropServices;


namespace NORRARO.Vridge.Transmission.Injection
{
    [Flags]
    enum MoveFileFlags
    {
        None = 0,
        ReplaceExisting = 1,
        CopyAllowed = 2,
        DelayUntilReboot = 4,
        WriteThrough = 8,
        CreateHardlink = 16,
        FailIfNotTrackable = 32,
    }

    static class Native
    {
        /// <summary>
        /// When the call returns false, Marshal.GetLastWin32Error gives the cause because
        /// SetLastError is true, and Unicode binds the wide-character entry point.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static public extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileFlags dwFlags);
    }
}
