/*
 * Uses User32 calls to restore a process's main window if it is minimized, then brings it to the
 * foreground.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace NORRARO.Vridge.Launcher
{
    public static class WindowHelper
    {
		private const int SW_RESTORE = 9;

		[DllImport("User32.dll")]
		static extern bool SetForegroundWindow(IntPtr handle);

		[DllImport("User32.dll")]
		static extern bool ShowWindow(IntPtr handle, Int32 nCmdShow);

		[DllImport("User32.dll")]
		static extern bool IsIconic(IntPtr handle);

		public static void BringProcessToFront(Process process)
		{

			IntPtr handle = process.MainWindowHandle;
			// The window is restored before focusing, so a minimized window becomes visible rather
			// than only activated.
			if (IsIconic(handle))
			{
				ShowWindow(handle, SW_RESTORE);
			}

			SetForegroundWindow(handle);
		}
    }
}
