using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using Gma.System.MouseKeyHook;
using NORRARO.Tests._007;
using NORRARO.Tests._010;
using NORRARO.Tests._014;
using NORRARO.Shared.Config;
using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Requests;
using NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Responses;
using NORRARO.Vridge.API.Client.Proxy;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;
using NORRARO.Vridge.Controllers.MouseKeyboard;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;
using SharpDX;
using Xunit;

namespace NORRARO.Tests._008
{
    /// <summary>The mouse-and-keyboard emulator (008) on the server, its input raised through the hook stand-in.</summary>
    [Collection("VridgeSettings")]
    public class MouseKeyboardTests
    {
        private const int Left = 3598, Right = 3599, MenuButton = 1, TouchpadButton = 32, TriggerButton = 33;

        /// <summary>Holds the key down until the condition holds.</summary>
        private static bool Hold(Keys key, ControllerRig rig, System.Func<bool> until, int timeoutMs = 5000)
        {
            Hook.Key(key);
            try { return rig.WaitUntil(until, timeoutMs); }
            finally { Hook.Key(key, false); }
        }

        [Fact]
        public void KeysWalkTheHeadAndTheMouseDrivesTheControllers() => SettingsReloads.Run(() =>
        {
            using (var rig = new ControllerRig(s =>
                   {
                       var k = s.MouseKeyboardControllerSettings;
                       k.IsEnabled = true;
                       (k.Model2DOFSettings.ArmsExtensionSpeed, k.Model2DOFSettings.ShouldersWidthChangeSpeed) = (100, 100);
                       k.ButtonBindings[Model2DOFActionTypes.SpecialHandsTilt].KeyBinding = Keys.D2;
                       k.ButtonBindings[Model2DOFActionTypes.SpecialNext].KeyBinding = Keys.D3;
                       k.ButtonBindings[Model2DOFActionTypes.LeftControllerTouchpadPress].KeyBinding = Keys.Q;
                       k.ButtonBindings[Model2DOFActionTypes.LeftControllerMenuPress].MouseBinding = MouseButtons.Middle;
                   }))
            {
                var controller = new MouseKeyboardController();
                rig.Stop = controller.StopController;
                controller.StartController(Hook.GlobalEvents());
                Assert.True(rig.WaitUntil(() => rig.Controllers.ContainsKey(Left) && rig.Controllers.ContainsKey(Right) && rig.HeadPosition.Length() < 1e-3), "not connected");

                // Forward walks on the ground at the default speed (m/s) for the time held, within a tick; a jump goes up and
                // comes back; a crouch goes down by its depth and back.
                var held = Stopwatch.StartNew();
                Hold(Keys.W, rig, () => held.ElapsedMilliseconds >= 1000);
                held.Stop();
                rig.WaitUntil(() => false, 300); // takes the poses sent until the walk ended
                var walked = held.Elapsed.TotalSeconds * Model2DOFSettings.Default.MovementSpeed;
                Assert.True(rig.HeadPosition.Y == 0 && System.Math.Abs(rig.HeadPosition.Length() - walked) < 0.1,
                            $"walked {rig.HeadPosition.Length()} m, not {walked} m");
                Assert.True(Hold(Keys.Space, rig, () => rig.HeadPosition.Y > 0.2), "no jump");
                Assert.True(rig.WaitUntil(() => rig.HeadPosition.Y == 0), "not landed");
                Assert.True(Hold(Keys.C, rig, () => ControllerRig.Near(rig.HeadPosition.Y, -0.5)), "no crouch");
                Assert.True(rig.WaitUntil(() => rig.HeadPosition.Y == 0), "still crouching");

                // Mouse buttons: the left and right triggers, the left menu button.
                Hook.MouseButton(MouseButtons.Left);
                Assert.True(rig.WaitUntil(() => rig.Pressed(Left, TriggerButton) && !rig.Pressed(Right, TriggerButton)));
                Hook.MouseButton(MouseButtons.Left, false);
                Hook.MouseButton(MouseButtons.Right);
                Assert.True(rig.WaitUntil(() => rig.Pressed(Right, TriggerButton) && !rig.Pressed(Left, TriggerButton)));
                Hook.MouseButton(MouseButtons.Right, false);
                Hook.MouseButton(MouseButtons.Middle);
                Assert.True(rig.WaitUntil(() => rig.Pressed(Left, MenuButton) && !rig.Pressed(Right, TriggerButton)));
                Hook.MouseButton(MouseButtons.Middle, false);

                // The wheel changes the chosen special action within its limits: arms (the default), then shoulders, chosen
                // as the one after the hands' tilt.
                Hook.MouseWheel(120);
                Assert.True(rig.WaitUntil(() => ControllerRig.Near(rig.Offset(Right).Z, -0.8)), "arms " + rig.Offset(Right));
                SpecialActionType Chosen() => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.ChosenSpecialActionType;
                Assert.True(Hold(Keys.D2, rig, () => Chosen() == SpecialActionType.HandsTilt));
                Assert.True(Hold(Keys.D3, rig, () => Chosen() != SpecialActionType.HandsTilt));
                Assert.Equal(SpecialActionType.ShoulderWidth, Chosen());
                Hook.MouseWheel(-120);
                Assert.True(rig.WaitUntil(() => ControllerRig.Near(rig.Offset(Right).X, 0.1)), "shoulders " + rig.Offset(Right));

                // Mouse moves drive the touchpad while it is held.
                Hook.MouseMove(0, 0);
                Hook.Key(Keys.Q);
                Thread.Sleep(100);
                Hook.MouseMove(6, -12);
                Assert.True(rig.WaitUntil(() => rig.Pressed(Left, TouchpadButton) && ControllerRig.Near(rig.Controllers[Left].ButtonState.rAxis0.x, 0.4)
                                                && ControllerRig.Near(rig.Controllers[Left].ButtonState.rAxis0.y, 0.8)));
                Hook.Key(Keys.Q, false);

                // The server drops the head endpoint: the controller misses a reply, connects again and walks on.
                using (var head = new ClientProxyBasePB($"tcp://127.0.0.1:{Endpoints.APIHeadTrack}"))
                    head.SendMessage<HeadTrackingResponse>(new HeadTrackingRequest { Version = 3, TaskType = (int)HeadTrackingRequest.Task.Disconnect }, 5000);
                var from = rig.HeadPosition;
                // Letting the old endpoints go waits for the dropped one's reply first.
                Assert.True(Hold(Keys.S, rig, () => Vector3.Distance(rig.HeadPosition, from) > 0.2, 15000), "not connected again");

                // Stopping saves the settings, the integration still on, and lets the endpoints go.
                controller.StopController();
                Assert.True(TrackingApiTests.WaitUntil(() => TrackingApiTests.StateOf(EndpointNames.HeadTracking) == ResponseCode.OK
                                                         && TrackingApiTests.StateOf(EndpointNames.Controller) == ResponseCode.OK), "endpoints held");
                VridgeSettings.Load();
                Assert.True(VridgeSettings.Current.MouseKeyboardControllerSettings.IsEnabled);
            }
        });
    }
}
