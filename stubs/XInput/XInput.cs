// Stand-in for the XInput gamepad (SharpDX.XInput over xinput1_3.dll): this machine has no
// gamepad, so a controller here is a device whose connection and state a run sets through
// Controller.Connect, Controller.Press (buttons) and Controller.Set (sticks, triggers, buttons);
// the vibrations the program sets are recorded in Controller.Vibrations.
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

    public struct Gamepad
    {
        public GamepadButtonFlags Buttons;
        public byte LeftTrigger, RightTrigger;
        public short LeftThumbX, LeftThumbY, RightThumbX, RightThumbY;
    }

    public struct Vibration { public ushort LeftMotorSpeed, RightMotorSpeed; }

    public struct State { public int PacketNumber; public Gamepad Gamepad; }

    public class Controller
    {
        static readonly ConcurrentDictionary<UserIndex, Gamepad?> Devices = new ConcurrentDictionary<UserIndex, Gamepad?>();
        /// <summary>Every vibration set, in order, with the device it was set on.</summary>
        public static readonly ConcurrentQueue<(UserIndex Index, Vibration Vibration)> Vibrations = new ConcurrentQueue<(UserIndex, Vibration)>();
        readonly UserIndex index;

        public Controller(UserIndex index = UserIndex.Any) { this.index = index; }

        /// <summary>Plugs in (or, with false, unplugs) the device at this index.</summary>
        public static void Connect(UserIndex index, bool connected = true) => Devices[index] = connected ? new Gamepad() : (Gamepad?)null;

        /// <summary>Sets the buttons held down on the device at this index.</summary>
        public static void Press(UserIndex index, GamepadButtonFlags buttons) => Devices[index] = (Devices.TryGetValue(index, out var g) && g.HasValue ? g.Value : new Gamepad()) with { Buttons = buttons };

        /// <summary>Sets the whole state (sticks, triggers, buttons) of the device at this index.</summary>
        public static void Set(UserIndex index, Gamepad state) => Devices[index] = state;

        public bool IsConnected => Devices.TryGetValue(index, out var b) && b.HasValue;

        public State GetState()
        {
            if (!Devices.TryGetValue(index, out var b) || !b.HasValue) throw new InvalidOperationException("XInput device not connected");
            return new State { Gamepad = b.Value };
        }

        public void SetVibration(Vibration vibration) => Vibrations.Enqueue((index, vibration));
    }
}
