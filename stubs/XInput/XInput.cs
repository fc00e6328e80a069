// Stand-in for the XInput gamepad (SharpDX.XInput over xinput1_3.dll): this machine has no
// gamepad, so a controller here is a device whose connection and button state a run sets
// through Controller.Connect and Controller.Press.
using System;
using System.Collections.Concurrent;

namespace SharpDX.XInput
{
    public enum UserIndex { Any = 255, One = 0, Two = 1, Three = 2, Four = 3 }

    [Flags]
    public enum GamepadButtonFlags : short
    {
        None = 0, DPadUp = 1, DPadDown = 2, DPadLeft = 4, DPadRight = 8, Start = 16, Back = 32,
        LeftThumb = 64, RightThumb = 128, LeftShoulder = 256, RightShoulder = 512,
        A = 4096, B = 8192, X = 16384, Y = -32768
    }

    public struct Gamepad { public GamepadButtonFlags Buttons; }

    public struct State { public int PacketNumber; public Gamepad Gamepad; }

    public class Controller
    {
        static readonly ConcurrentDictionary<UserIndex, GamepadButtonFlags?> Devices = new ConcurrentDictionary<UserIndex, GamepadButtonFlags?>();
        readonly UserIndex index;

        public Controller(UserIndex index = UserIndex.Any) { this.index = index; }

        /// <summary>Plugs in (or, with false, unplugs) the device at this index.</summary>
        public static void Connect(UserIndex index, bool connected = true) => Devices[index] = connected ? GamepadButtonFlags.None : (GamepadButtonFlags?)null;

        /// <summary>Sets the buttons held down on the device at this index.</summary>
        public static void Press(UserIndex index, GamepadButtonFlags buttons) => Devices[index] = buttons;

        public bool IsConnected => Devices.TryGetValue(index, out var b) && b.HasValue;

        public State GetState()
        {
            if (!Devices.TryGetValue(index, out var b) || !b.HasValue) throw new InvalidOperationException("XInput device not connected");
            return new State { Gamepad = new Gamepad { Buttons = b.Value } };
        }
    }
}
