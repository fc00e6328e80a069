/*
 * Small interop helpers: HResult checking for MediaFoundation calls, copying a byte array into a
 * struct, and formatting byte counts.
 */
using System;
using System.Runtime.InteropServices;
using MediaFoundation.Misc;

namespace NORRARO.Vridge.Transmission
{
    static class Helpers
    {
        /// <summary>
        /// Any non-zero result, positive success codes included, throws with the MediaFoundation
        /// error text plus the optional tag appended after " | ".
        /// </summary>
        public static void ThrowOnHResultError(Func<int> func, string optErrorCode = null)
        {
            var ret = func.Invoke();
            if (ret != 0)
            {
                var text = MFError.GetErrorText(ret);
                if (null != optErrorCode)
                {
                    text += " | " + optErrorCode;
                }
                throw new Exception(
                    "Unhandled exception. HResult: " + ret + Environment.NewLine
                    + text);
            }
        }

        public static T ByteArrayToStructure<T>(byte[] bytes) where T : struct
        {
            // Pins the array so its address stays fixed while Marshal reads the struct layout from
            // it; the array must hold at least the struct's size.
            var handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            var stuff = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            handle.Free();
            return stuff;
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or reaches GB, so 1536 gives "1.50 KB" and
        /// anything above a GB stays in GB.
        /// </summary>
        public static string HumanReadableByteCount(double len)
        {
            string[] sizes = { "B", "KB", "MB", "GB" };
            int order = 0;
            while (len >= 1024 && order + 1 < sizes.Length)
            {
                order++;
                len = len / 1024;
            }

            return string.Format("{0:0.00##} {1}", len, sizes[order]);
        }
    }
}
