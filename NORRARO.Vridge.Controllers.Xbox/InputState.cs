/*
 * Polls the first XInput controller slot and turns its raw readings into the values the controller
 * loop uses. Thumbsticks are scaled to about -1..1 with a deadband, triggers to 0..1, and a fixed
 * set of buttons is kept as a table of pressed flags. Update must run before the readings mean
 * anything; until then every button reads as released and every axis as zero. GetCopy snapshots
 * only the button table, which is what press-edge checks compare against. The Vibrate methods
 * start the motors at full speed and stop them later from a background task.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using SharpDX.XInput;

namespace NORRARO.Vridge.Controllers.Xbox
{
    public class InputState
    {
        /// <summary>
        /// Raw stick readings whose magnitude is below this many units, on a signed 16-bit axis of
        /// -32768..32767, read as zero, so a stick resting slightly off center reports no
        /// deflection.
        /// </summary>
        int deadband = 2500;
        Controller controller;
        Gamepad gamepad;
        /// <summary>
        /// Filled by Update; each axis ends up in roughly -1..1.
        /// </summary>
        public Point LeftThumbPosition;
        public Point RightThumbPosition;
        /// <summary>
        /// Filled by Update in 0..1 from the 0..255 trigger reading.
        /// </summary>
        public float LeftTrigger;
        public float RightTrigger;


        /// <summary>
        /// Pressed state per button, written by Update only for the buttons it lists; any other
        /// flag, and every flag before the first Update, reads as released through IsButtonPressed.
        /// </summary>
        Dictionary<GamepadButtonFlags, bool> PressedButtons;
        public InputState()
        {
            PressedButtons = new Dictionary<GamepadButtonFlags, bool>();

            // UserIndex.One is the first XInput slot; pads in other slots are not read.
            controller = new Controller(UserIndex.One);
            LeftThumbPosition = new Point(0, 0);
            RightThumbPosition = new Point(0, 0);
            LeftTrigger = 0;
            RightTrigger = 0;

        }

        /// <summary>
        /// The copy gets its own dictionary, so later Update calls on this instance leave it
        /// unchanged; its sticks and triggers keep the constructor's zeros, and it opens its own
        /// Controller for the same slot.
        /// </summary>
        public InputState GetCopy()
        {
            var inputStateCopy = new InputState();
            inputStateCopy.PressedButtons = new Dictionary<GamepadButtonFlags, bool>(PressedButtons);
            return inputStateCopy;
        }

        /// <summary>
        /// A key missing from the table counts as not pressed instead of throwing.
        /// </summary>
        public bool IsButtonPressed(GamepadButtonFlags button)
        {
            if (!PressedButtons.ContainsKey(button))
            {
                return false;
            }
            return PressedButtons[button];
        }

        /// <summary>
        /// Sets both motors to full speed and returns at once; a pool task waits durationMs and
        /// then sends a zero-valued Vibration, which turns both motors off.
        /// </summary>
        public void VibrateBothRotors(int durationMs)
        {
            var vibration = new Vibration()
            {
                LeftMotorSpeed = ushort.MaxValue,
                RightMotorSpeed = ushort.MaxValue
            };

            controller.SetVibration(vibration);

            Task.Run(() => { Thread.Sleep(durationMs); controller.SetVibration(new Vibration()); });
        }
        /// <summary>
        /// Only the left motor runs; the right keeps speed zero because that struct field is left
        /// unset.
        /// </summary>
        public void VibrateMajorRotor(int durationMs)
        {
            var vibration = new Vibration()
            {
                LeftMotorSpeed = ushort.MaxValue,
            };

            controller.SetVibration(vibration);

            Task.Run(() => { Thread.Sleep(durationMs); controller.SetVibration(new Vibration()); });
        }

        /// <summary>
        /// Mirror of VibrateMajorRotor for the right motor; the controller uses it for a 100 ms
        /// pulse of feedback.
        /// </summary>
        public void VibrateMinorRotor(int durationMs)
        {
            var vibration = new Vibration()
            {
                RightMotorSpeed = ushort.MaxValue
            };

            controller.SetVibration(vibration);

            Task.Run(() => { Thread.Sleep(durationMs); controller.SetVibration(new Vibration()); });
        }

        public void Update()
        {
            // A pad unplugged while held reads as released, so nothing it held stays reported.
            gamepad = controller.IsConnected ? controller.GetState().Gamepad : new Gamepad();

            PressedButtons[GamepadButtonFlags.X] = gamepad.Buttons.HasFlag(GamepadButtonFlags.X);
            PressedButtons[GamepadButtonFlags.Y] = gamepad.Buttons.HasFlag(GamepadButtonFlags.Y);
            // The left X axis is divided by short.MinValue and negated, while the Y axes and the
            // right stick are divided by short.MaxValue. For example, a raw left X of 16384 gives
            // 16384 / -32768 * -100 = 50, and a raw 2000 falls inside the deadband and gives 0.
            LeftThumbPosition = new Point(Math.Abs((float)gamepad.LeftThumbX) < deadband ? 0 : (float)gamepad.LeftThumbX / short.MinValue * -100,
                                             Math.Abs((float)gamepad.LeftThumbY) < deadband ? 0 : (float)gamepad.LeftThumbY / short.MaxValue * 100);
            RightThumbPosition = new Point(Math.Abs((float)gamepad.RightThumbX) < deadband ? 0 : (float)gamepad.RightThumbX / short.MaxValue * 100,
                                              Math.Abs((float)gamepad.RightThumbY) < deadband ? 0 : (float)gamepad.RightThumbY / short.MaxValue * 100);

            // The percentage from the lines above is turned back into a fraction, so 50 becomes
            // 0.5; that is the scale the controller's 0.2 threshold is compared against.
            LeftThumbPosition = new Point(LeftThumbPosition.X / 100, LeftThumbPosition.Y / 100);
            RightThumbPosition = new Point(RightThumbPosition.X / 100, RightThumbPosition.Y / 100);
          

            // A raw trigger of 128 gives 128 / 255 ≈ 0.502, and a full pull of 255 gives 1.
            LeftTrigger = (float)gamepad.LeftTrigger / byte.MaxValue;
            RightTrigger = (float)gamepad.RightTrigger / byte.MaxValue;

            PressedButtons[GamepadButtonFlags.B] = gamepad.Buttons.HasFlag(GamepadButtonFlags.B);
            PressedButtons[GamepadButtonFlags.A] = gamepad.Buttons.HasFlag(GamepadButtonFlags.A);
            PressedButtons[GamepadButtonFlags.DPadUp] = gamepad.Buttons.HasFlag(GamepadButtonFlags.DPadUp);
            PressedButtons[GamepadButtonFlags.DPadDown] = gamepad.Buttons.HasFlag(GamepadButtonFlags.DPadDown);
            PressedButtons[GamepadButtonFlags.DPadLeft] = gamepad.Buttons.HasFlag(GamepadButtonFlags.DPadLeft);
            PressedButtons[GamepadButtonFlags.DPadRight] = gamepad.Buttons.HasFlag(GamepadButtonFlags.DPadRight);
            PressedButtons[GamepadButtonFlags.Start] = gamepad.Buttons.HasFlag(GamepadButtonFlags.Start);
            PressedButtons[GamepadButtonFlags.Back] = gamepad.Buttons.HasFlag(GamepadButtonFlags.Back);
            PressedButtons[GamepadButtonFlags.LeftShoulder] = gamepad.Buttons.HasFlag(GamepadButtonFlags.LeftShoulder);
            PressedButtons[GamepadButtonFlags.RightShoulder] = gamepad.Buttons.HasFlag(GamepadButtonFlags.RightShoulder);
            PressedButtons[GamepadButtonFlags.LeftThumb] = gamepad.Buttons.HasFlag(GamepadButtonFlags.LeftThumb);
            PressedButtons[GamepadButtonFlags.RightThumb] = gamepad.Buttons.HasFlag(GamepadButtonFlags.RightThumb);
        }
    }
}
