/*
 * Runs the gamepad integration on the server through ControllerRig, sets the pad's state through
 * the static Controller, and checks what reaches the driver's left and right controllers. The pad
 * starts unplugged. The rig's callback enables the integration and binds X and Y. XboxController
 * is then started, and the test moves through the dead zone, walking, unplugging, analog state and
 * vibration. Each step is checked by polling with rig.WaitUntil. The xUnit collection attribute
 * puts this class with the other settings tests, so they never run in parallel with each other.
 */
using System.Threading;
using NORRARO.Tests._007;
using NORRARO.Tests._010;
using NORRARO.Vridge.Controllers.Xbox;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;
using SharpDX;
using SharpDX.XInput;
using Xunit;

namespace NORRARO.Tests._009
{
    /// <summary>The gamepad emulator (009) on the server, with the XInput stand-in's pad.</summary>
    [Collection("VridgeSettings")]
    public class XboxControllerTests
    {
        /// <summary>
        /// The device indices the rig files the two controllers under, and the button numbers
        /// passed to rig.Pressed; IntegrationConfigTests waits on the same right-hand index.
        /// </summary>
        private const int Left = 4872, Right = 4873, MenuButton = 1, TouchpadButton = 32, TriggerButton = 33;

        [Fact]
        public void PadWalksTouchesAndPressesThroughTheDriver() => SettingsReloads.Run(() =>
        {
            // The test starts with no pad, so the first check sees the model at rest with nothing
            // pressed.
            Controller.Connect(UserIndex.One, false);
            using (var rig = new ControllerRig(s =>
                   {
                       var x = s.GamepadControllerSettings;
                       x.IsEnabled = true;
                       // X is bound to the left touchpad press and Y to the next special action;
                       // the checks further down depend on both bindings.
                       x.ButtonBindings[Model2DOFActionTypes.LeftControllerTouchpadPress] = GamepadButtonFlags.X;
                       x.ButtonBindings[Model2DOFActionTypes.SpecialNext] = GamepadButtonFlags.Y;
                   }))
            {
                var xbox = new XboxController();
                rig.Stop = xbox.StopController;
                xbox.StartController();

                // No pad: the model stands still with both hands, nothing pressed.
                Assert.True(rig.WaitUntil(() => rig.Controllers.ContainsKey(Left) && rig.Controllers.ContainsKey(Right) && rig.HeadPosition.Length() < 1e-3), "not connected");
                Assert.Equal(0UL, rig.Controllers[Left].ButtonState.ulButtonPressed | rig.Controllers[Right].ButtonState.ulButtonPressed);

                // The left stick walks, not inside its dead zone.
                Controller.Connect(UserIndex.One);
                // A left-stick Y of 2000 is expected to fall inside the dead zone, so the head
                // must stay at the origin.
                Controller.Set(UserIndex.One, new Gamepad { LeftThumbY = 2000 });
                // The sleep gives the controller loop time to act on the small deflection before
                // the still-at-origin check runs; without it that check would pass at once.
                Thread.Sleep(500);
                Assert.True(rig.WaitUntil(() => rig.HeadPosition.Length() < 1e-3), "moved inside the dead zone");
                Controller.Set(UserIndex.One, new Gamepad { LeftThumbY = short.MaxValue });
                Assert.True(rig.WaitUntil(() => rig.HeadPosition.Length() > 0.2), "no walk");

                // Unplugged while held, the pad lets go: the walk stops.
                Controller.Connect(UserIndex.One, false);
                // The sleep lets the unplug take effect. The WaitUntil on a condition that never
                // holds only collects poses for 200 ms, so the sampled HeadPosition is current.
                Thread.Sleep(300);
                rig.WaitUntil(() => false, 200);
                var at = rig.HeadPosition;
                // The head may move at most 5 cm in the following second, or the walk is treated
                // as still going.
                Assert.False(rig.WaitUntil(() => Vector3.Distance(rig.HeadPosition, at) > 0.05, 1000), "walking on unplugged");
                Controller.Connect(UserIndex.One);

                // The right stick on the touchpad, analog triggers, a bound button.
                Controller.Set(UserIndex.One, new Gamepad
                {
                    RightThumbX = 16384, RightThumbY = -16384, LeftTrigger = 128, RightTrigger = 255, Buttons = GamepadButtonFlags.X | GamepadButtonFlags.Back
                });
                // 16384 is half the stick range, so the touchpad axes should be near +0.5 and
                // -0.5. The left trigger's 128 is scaled to 128/255 on rAxis1.x, and the right
                // trigger's 255 gives exactly 1. X presses the touchpad through its binding, and
                // Back is expected to press the left menu button.
                Assert.True(rig.WaitUntil(() => rig.Controllers[Left].ButtonState.rAxis0.x > 0.49 && rig.Controllers[Left].ButtonState.rAxis0.y < -0.49
                                                && rig.Pressed(Left, TouchpadButton) && rig.Pressed(Left, MenuButton) && rig.Pressed(Left, TriggerButton)
                                                && ControllerRig.Near(rig.Controllers[Left].ButtonState.rAxis1.x, 128 / 255.0)
                                                && rig.Controllers[Right].ButtonState.rAxis1.x == 1), "pad state not at the driver");

                // A change of the special action vibrates the pad.
                while (Controller.Vibrations.TryDequeue(out _)) { }
                // Y changes the chosen special action. The queue was emptied just before, so only
                // the vibrations caused by this press are counted.
                Controller.Set(UserIndex.One, new Gamepad { Buttons = GamepadButtonFlags.Y });
                Assert.True(rig.WaitUntil(() => Controller.Vibrations.Count >= 1), "no vibration");
                Controller.Set(UserIndex.One, new Gamepad());
                // Releasing every button; a second queued vibration is the one that stops the
                // motor.
                Assert.True(rig.WaitUntil(() => Controller.Vibrations.Count >= 2), "vibrating on");
                // The exact sequence: the right motor at full speed, then an all-zero Vibration.
                Assert.Equal(new[] { (UserIndex.One, new Vibration { RightMotorSpeed = ushort.MaxValue }), (UserIndex.One, new Vibration()) }, Controller.Vibrations.ToArray());
                Assert.Equal(SpecialActionType.HeadShouldersDistance, VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.ChosenSpecialActionType);
                // Leaves the pad unplugged for whichever test runs next.
                Controller.Connect(UserIndex.One, false);
            }
        });
    }
}
