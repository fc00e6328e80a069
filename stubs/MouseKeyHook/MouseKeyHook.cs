// Stand-in for the global and application mouse and keyboard hooks of the MouseKeyHook package
// (Gma.System.MouseKeyHook, not served). No global hook exists here: a run raises the input itself
// through Hook.Key, Hook.MouseButton, Hook.MouseWheel and Hook.MouseMove, which every hook that is
// not yet disposed receives.
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Gma.System.MouseKeyHook
{
    public interface IKeyboardMouseEvents : IDisposable
    {
        event KeyEventHandler KeyDown;
        event KeyEventHandler KeyUp;
        event MouseEventHandler MouseDown;
        event MouseEventHandler MouseUp;
        event MouseEventHandler MouseWheel;
        event EventHandler<MouseEventExtArgs> MouseMoveExt;
    }

    public class MouseEventExtArgs : MouseEventArgs
    {
        public MouseEventExtArgs(MouseButtons buttons, int clicks, int x, int y, int delta) : base(buttons, clicks, x, y, delta) { }
    }

    public static class Hook
    {
        static readonly List<Events> Live = new List<Events>();
        static int x, y;

        public static IKeyboardMouseEvents GlobalEvents() => new Events();
        public static IKeyboardMouseEvents AppEvents() => new Events();

        /// <summary>A key goes down (or, with false, up).</summary>
        public static void Key(Keys key, bool down = true) => Raise(h => h.Key(new KeyEventArgs(key), down));

        /// <summary>A mouse button goes down (or, with false, up) where the pointer is.</summary>
        public static void MouseButton(MouseButtons button, bool down = true) => Raise(h => h.Button(new MouseEventExtArgs(button, 1, x, y, 0), down));

        /// <summary>The wheel turns by delta (120 a notch, positive away from the user).</summary>
        public static void MouseWheel(int delta) => Raise(h => h.Wheel(new MouseEventExtArgs(MouseButtons.None, 0, x, y, delta)));

        /// <summary>The pointer moves to x, y on the screen.</summary>
        public static void MouseMove(int toX, int toY)
        {
            x = toX; y = toY;
            Raise(h => h.Move(new MouseEventExtArgs(MouseButtons.None, 0, toX, toY, 0)));
        }

        static void Raise(Action<Events> raise)
        {
            Events[] hooks;
            lock (Live) hooks = Live.ToArray();
            foreach (var h in hooks) raise(h);
        }

        class Events : IKeyboardMouseEvents
        {
            public event KeyEventHandler KeyDown, KeyUp;
            public event MouseEventHandler MouseDown, MouseUp, MouseWheel;
            public event EventHandler<MouseEventExtArgs> MouseMoveExt;

            public Events() { lock (Live) Live.Add(this); }
            public void Key(KeyEventArgs e, bool down) => (down ? KeyDown : KeyUp)?.Invoke(this, e);
            public void Button(MouseEventArgs e, bool down) => (down ? MouseDown : MouseUp)?.Invoke(this, e);
            public void Wheel(MouseEventArgs e) => MouseWheel?.Invoke(this, e);
            public void Move(MouseEventExtArgs e) => MouseMoveExt?.Invoke(this, e);
            public void Dispose() { lock (Live) Live.Remove(this); }
        }
    }
}
