/*
 * Registers system-wide keyboard shortcuts and runs a callback when one is pressed.
 * RegisterListener looks up the action's key in the current settings and gives it a fresh id. It
 * stores the id and callback in a shared table, then has a hidden window on a dedicated background
 * STA thread call RegisterHotKey. WM_HOTKEY reaches that window's WndProc, which finds the
 * callback by id and runs it on that thread. Both threads use the table, so a lock guards it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;

namespace NORRARO.Vridge.SharedUtils
{
    /// <summary>
    /// Global keyboard shortcuts: the key set in VridgeSettings.Hotkeys for an action is registered
    /// with user32 RegisterHotKey on a hidden window of its own thread, and WM_HOTKEY runs the
    /// listener there.
    /// </summary>
    public static class HotKeyManager
    {
        private const int WM_HOTKEY = 0x0312;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, int fsModifiers, int vk);

        /// <summary>
        /// Keyed by the id passed to RegisterHotKey, which WM_HOTKEY carries back in WParam.
        /// </summary>
        private static readonly Dictionary<int, (RegisteredHotkey Hotkey, Action Action)> listeners = new Dictionary<int, (RegisteredHotkey, Action)>();
        private static HotkeyWindow window;
        /// <summary>
        /// Ids come from Interlocked.Increment, so the first is 1 and each registration gets a new
        /// one.
        /// </summary>
        private static int lastId;

        /// <summary>An action with no key set is not registered; a key taken elsewhere is logged.</summary>
        public static void RegisterListener(VridgeHotkeys type, Action action)
        {
            // Keys.KeyCode strips the modifier bits, so an entry that holds only modifiers counts
            // as unset.
            if (!VridgeSettings.Current.Hotkeys.TryGetValue(type, out var hotkey) || (hotkey.Key & Keys.KeyCode) == Keys.None)
                return;

            var registered = new RegisteredHotkey { Type = type, Hotkey = hotkey, ID = Interlocked.Increment(ref lastId) };
            HotkeyWindow w;
            lock (listeners)
            {
                // The window and its thread are created once, by the first registration, under the
                // same lock that guards the table.
                w = window ?? (window = HotkeyWindow.Start());
                listeners[registered.ID] = (registered, action);
            }

            // The window's thread registers, and reads the error there: both are per thread.
            var error = (int)w.Invoke(new Func<int>(() =>
                RegisterHotKey(w.Handle, registered.ID, (int)hotkey.Modifiers, (int)(hotkey.Key & Keys.KeyCode)) ? 0 : Marshal.GetLastWin32Error()));
            if (error != 0)
            {
                // A failed registration leaves no entry, so WndProc finds nothing for that id.
                lock (listeners) listeners.Remove(registered.ID);
                SharedLogger.Warn($"Hotkey {hotkey.Modifiers}+{hotkey.Key} for {type} is taken (error {error}).");
            }
        }

        private sealed class HotkeyWindow : Form
        {
            public static HotkeyWindow Start()
            {
                HotkeyWindow created = null;
                Exception error = null;
                var ready = new ManualResetEventSlim();
                var thread = new Thread(() =>
                {
                    try { created = new HotkeyWindow(); created.CreateHandle(); }
                    catch (Exception e) { error = e; }
                    finally { ready.Set(); }
                    // The message loop runs only if the handle was made, and it is what dispatches
                    // WM_HOTKEY to WndProc.
                    if (error == null) Application.Run();
                }) { IsBackground = true, Name = "Hotkeys" };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                // Blocks until the thread has built the window or failed, then rethrows any
                // failure on the caller's thread.
                ready.Wait();
                if (error != null) throw error;
                return created;
            }

            protected override void WndProc(ref Message m)
            {
                (RegisteredHotkey Hotkey, Action Action) listener = default;
                if (m.Msg == WM_HOTKEY)
                    lock (listeners) listeners.TryGetValue((int)m.WParam, out listener);
                // For other messages, or for an id no longer in the table, listener stays default
                // and its null Action is skipped.
                listener.Action?.Invoke();
                base.WndProc(ref m);
            }
        }
    }
}
