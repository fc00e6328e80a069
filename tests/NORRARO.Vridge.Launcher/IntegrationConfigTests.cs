/*
 * Drives the launcher's integration view-models directly. Keys come in through Hook and pad state
 * through Controller, and the tests check both the view-models and VridgeSettings.Current. Tests
 * that save run inside InTempDir, which switches to a new temporary working directory and resets
 * settings to defaults. That way the settings file starts absent and a save shows up as the file
 * appearing. The class shares the settings collection, so these tests never run in parallel with
 * the other settings tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Gma.System.MouseKeyHook;
using NORRARO.Tests._007;
using NORRARO.Tests._010;
using NORRARO.Tests._014;
using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.API.Client.Messages.Control.Responses;
using NORRARO.Vridge.Launcher.Global;
using NORRARO.Vridge.Launcher.Utilities;
using NORRARO.Vridge.Launcher.ViewModels.Integrations;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Gamewarp;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;
using SharpDX.XInput;
using WindowsInput.Native;
using Xunit;

namespace NORRARO.Tests._001
{
    /// <summary>The launcher's integration cards (no WPF in these view-models' binding paths).</summary>
    [Collection("VridgeSettings")]
    public class IntegrationConfigTests
    {
        static void InTempDir(Action run) => SettingsReloads.Run(() =>
        {
            // A new folder for each call, so no earlier run's settings file can be found.
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            var old = Environment.CurrentDirectory;
            Environment.CurrentDirectory = dir;
            // Defaults are applied after the directory change, so later saves land in the
            // temporary folder. The old directory is restored in finally even if run throws.
            try { VridgeSettings.UseDefaultSettings(); run(); }
            finally { Environment.CurrentDirectory = old; }
        });

        static void WaitFor(Func<bool> condition)
        {
            // Polls every 20 ms for up to five seconds, then asserts, so a timeout fails the test
            // instead of returning.
            var sw = Stopwatch.StartNew();
            while (!condition() && sw.ElapsedMilliseconds < 5000) Thread.Sleep(20);
            Assert.True(condition());
        }

        [Fact]
        public void GamewarpKeyBindingTakesTheFirstKeyAndLiveEditsAreSavedOnceAfterTheLast()
        {
            InTempDir(() =>
            {
                // ShouldUpdateLive makes each edit schedule a save, which the debounce check below
                // relies on.
                var gamewarp = new GameWarpConfigViewModel { ShouldUpdateLive = true };
                // Starts a binding session for the left trigger; IsBindingKey reports it as open.
                gamewarp.BindButtonCommand.Execute(GameWarpControllersActionType.LeftTrigger);
                Assert.True(gamewarp.IsBindingKey[GameWarpControllersActionType.LeftTrigger]);
                Hook.Key(Keys.Q);
                Hook.Key(Keys.Q, false);
                // Q has already ended the session, so W must not replace the binding.
                Hook.Key(Keys.W); // the binding session has ended
                Hook.Key(Keys.W, false);
                Assert.False(gamewarp.IsBindingKey[GameWarpControllersActionType.LeftTrigger]);
                // The settings store VirtualKeyCode, so the Keys value is cast before comparing.
                Assert.Equal((VirtualKeyCode)Keys.Q, VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.Trigger);

                // Debounced: edits in a row put the save off until the last one.
                var sw = Stopwatch.StartNew();
                // Five edits 100 ms apart toggle the flag; the last, at i = 4, sets it true.
                for (int i = 0; i < 5; i++)
                {
                    gamewarp.HoldLeftMouseButton = i % 2 == 0;
                    Thread.Sleep(100);
                }
                // Right after the last edit nothing has been written yet.
                Assert.False(File.Exists(VridgeSettings.SettingsPath));
                WaitFor(() => File.Exists(VridgeSettings.SettingsPath));
                // The edits take about 500 ms, so this bound means the save came at least about
                // 150 ms after the last edit.
                Assert.True(sw.ElapsedMilliseconds >= 650);
                VridgeSettings.Load();
                Assert.Equal((VirtualKeyCode)Keys.Q, VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.Trigger);
                // The reloaded value is the last edit's, so only the final state was saved.
                Assert.True(VridgeSettings.Current.GamewarpSettings.HoldLeftMouseButton);
            });
        }

        [Fact]
        public void ActiveGamepadCardStartedAndStoppedWithAStreamStaysOn() => SettingsReloads.Run(() =>
        {
            // The rig's callback turns the gamepad integration on before the card starts.
            using (var rig = new ControllerRig(s => s.GamepadControllerSettings.IsEnabled = true))
            {
                // As the launcher's StartActiveIntegrations and StopActiveIntegrations at a stream's start and end (the
                // card, WPF's, hands on to it). The mouse-keyboard view-model holds a WPF window, which Mono lacks.
                var card = new XboxControllerConfigViewModel();
                rig.Stop = card.StopIntegration;
                card.StartIntegration();
                // 4873 is the right controller's index, as in XboxControllerTests.
                Assert.True(rig.WaitUntil(() => rig.Controllers.ContainsKey(4873)), "not started");
                card.StopIntegration();
                // Stopping the card must free the head-tracking endpoint, read through
                // TrackingApiTests' endpoint state.
                Assert.True(TrackingApiTests.WaitUntil(() => TrackingApiTests.StateOf(EndpointNames.HeadTracking) == ResponseCode.OK), "endpoints held");
                VridgeSettings.Load();
                // After a reload the integration is still enabled, so stopping with a stream does
                // not switch the card off.
                Assert.True(VridgeSettings.Current.GamepadControllerSettings.IsEnabled);
            }
        });

        [Fact]
        public void GamepadButtonBindingMovesThePressedButtonAndNeedsAPad()
        {
            InTempDir(() =>
            {
                // With no pad connected, the binding session must end on its own with an error.
                Controller.Connect(UserIndex.One, false);
                var xbox = new XboxControllerConfigViewModel();
                xbox.BindButtonCommand.Execute(Model2DOFActionTypes.MoveForward);
                WaitFor(() => !xbox.IsBindingKey[Model2DOFActionTypes.MoveForward]);
                // The error toast carries the localized disconnected-pad message.
                Assert.Equal(Extensions.Localized("ErrorXboxControllerDisconnected"), Toastr.Message);
                Assert.Equal(MessageType.ERROR, Toastr.Type);
                // The binding keeps its previous value, DPadUp.
                Assert.Equal(GamepadButtonFlags.DPadUp, xbox.ButtonBindings[Model2DOFActionTypes.MoveForward].ButtonBinding);

                Controller.Connect(UserIndex.One);
                try
                {
                    xbox.BindButtonCommand.Execute(Model2DOFActionTypes.MoveForward);
                    // The pad is connected now, so pressing A ends the session and binds it.
                    Controller.Press(UserIndex.One, GamepadButtonFlags.A);
                    WaitFor(() => !xbox.IsBindingKey[Model2DOFActionTypes.MoveForward]);
                    Assert.Equal(GamepadButtonFlags.A, xbox.ButtonBindings[Model2DOFActionTypes.MoveForward].ButtonBinding);
                    // The view-model and the saved settings both hold A.
                    Assert.Equal(GamepadButtonFlags.A, VridgeSettings.Current.GamepadControllerSettings.ButtonBindings[Model2DOFActionTypes.MoveForward]);
                    // Jump ends up with None, so A is not bound to two actions at once.
                    Assert.Equal(GamepadButtonFlags.None, VridgeSettings.Current.GamepadControllerSettings.ButtonBindings[Model2DOFActionTypes.Jump]);
                }
                finally { Controller.Connect(UserIndex.One, false); }
            });
        }

        [Fact]
        public void GamepadBindingCancelledBeforeAPressBindsNoLaterPress()
        {
            InTempDir(() =>
            {
                Controller.Connect(UserIndex.One);
                try
                {
                    var xbox = new XboxControllerConfigViewModel();
                    xbox.BindButtonCommand.Execute(Model2DOFActionTypes.MoveForward);
                    // The short sleep lets the session start before it is cancelled.
                    Thread.Sleep(100);
                    xbox.CancelSettings();
                    // The press comes after the cancel, and the test gives it 300 ms to be picked
                    // up wrongly.
                    Controller.Press(UserIndex.One, GamepadButtonFlags.A);
                    Thread.Sleep(300);
                    // Both the view-model and the settings still hold DPadUp.
                    Assert.Equal(GamepadButtonFlags.DPadUp, xbox.ButtonBindings[Model2DOFActionTypes.MoveForward].ButtonBinding);
                    Assert.Equal(GamepadButtonFlags.DPadUp, VridgeSettings.Current.GamepadControllerSettings.ButtonBindings[Model2DOFActionTypes.MoveForward]);
                }
                finally { Controller.Connect(UserIndex.One, false); }
            });
        }
    }
}
