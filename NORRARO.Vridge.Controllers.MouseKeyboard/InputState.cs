/*
 * Tracks which keys and mouse buttons are currently held by subscribing to a global input hook's
 * down and up events and recording a flag per key or button. StartTrackingInput must be called
 * before events arrive, and StopTrackingInput unsubscribes from that hook and disposes it. Readers
 * on another thread query the flags, and all reads, writes and snapshots lock on the instance so
 * they do not interleave.
 */
using Gma.System.MouseKeyHook;

using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace NORRARO.Vridge.Controllers.MouseKeyboard
{
    class InputState
    {
        public IKeyboardMouseEvents MainHook;
        /// <summary>
        /// Maps each key seen so far to whether it is down; entries are only ever set to true or
        /// false, never removed.
        /// </summary>
        private Dictionary<Keys, bool> PressedKeys;
        private Dictionary<MouseButtons, bool> PressedMouseButtons;

        public InputState()
        {
            PressedKeys = new Dictionary<Keys, bool>();
            PressedMouseButtons = new Dictionary<MouseButtons, bool>();
        }

        /// <summary>
        /// Returns a snapshot with its own dictionaries and no hook attached, so later events do
        /// not change it.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public InputState GetCopy()
        {
            return new InputState
            {
                PressedKeys = new Dictionary<Keys, bool>(PressedKeys),
                PressedMouseButtons = new Dictionary<MouseButtons, bool>(PressedMouseButtons)
            };
        }

        public void StartTrackingInput(IKeyboardMouseEvents inputHook)
        {
            MainHook = inputHook;

            MainHook.KeyDown += MainHook_KeyDown;
            MainHook.KeyUp += MainHook_KeyUp;
            MainHook.MouseDown += MainHook_MouseDown;
            MainHook.MouseUp += MainHook_MouseUp;
        }

        /// <summary>
        /// Does nothing when no hook was ever set; MainHook keeps its reference after disposal.
        /// </summary>
        public void StopTrackingInput()
        {
            if (MainHook != null)
            {
                MainHook.KeyDown -= MainHook_KeyDown;
                MainHook.KeyUp -= MainHook_KeyUp;
                MainHook.MouseDown -= MainHook_MouseDown;
                MainHook.MouseUp -= MainHook_MouseUp;

                MainHook.Dispose();
            }
        }

        /// <summary>
        /// Keys never seen count as not pressed; the same holds for mouse buttons below.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool IsKeyPressed(Keys key)
        {
            return PressedKeys.ContainsKey(key) && PressedKeys[key];
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public bool IsMouseButtonPressed(MouseButtons button)
        {
            return PressedMouseButtons.ContainsKey(button) && PressedMouseButtons[button];
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void MainHook_KeyDown(object sender, KeyEventArgs e)
        {
            PressedKeys[e.KeyCode] = true;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void MainHook_KeyUp(object sender, KeyEventArgs e)
        {
            PressedKeys[e.KeyCode] = false;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void MainHook_MouseUp(object sender, MouseEventArgs e)
        {
            PressedMouseButtons[e.Button] = false;
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        private void MainHook_MouseDown(object sender, MouseEventArgs e)
        {
            PressedMouseButtons[e.Button] = true;
        }
    }
}
