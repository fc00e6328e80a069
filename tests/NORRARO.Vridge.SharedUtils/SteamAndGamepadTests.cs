/*
 * Checks that a Steam login fails when no Steam client is running. It also checks that holding the
 * default Recenter gamepad combo makes XinputHelper raise RecenterPressed. The gamepad test runs
 * through SettingsReloads, because a watcher reload can replace Current partway through.
 */
using System.Threading;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using SharpDX.XInput;
using Xunit;

namespace NORRARO.Tests._010
{
    /// <summary>
    /// This class shares the serial "VridgeSettings" collection because it resets and reads the
    /// shared current settings.
    /// </summary>
    [Collection("VridgeSettings")]
    public class SteamAndGamepadTests
    {
        [Fact]
        public void SteamLoginAnswersFalseWhenNoSteamClientRuns()
        {
            Assert.False(SteamHelper.Instance.Login());
        }

        [Fact]
        public void PressingTheRecenterComboOnTheGamepadRaisesRecenterPressed() => SettingsReloads.Run(() =>
        {
            VridgeSettings.UseDefaultSettings();
            var combo = VridgeSettings.Current.Hotkeys[NORRARO.Vridge.SharedUtils.Settings.Enums.VridgeHotkeys.Recenter].GamepadCombo;
            // The helper is created after the controller is connected and before the combo is
            // pressed.
            Controller.Connect(UserIndex.One);
            var pressed = new ManualResetEventSlim();
            var helper = new XinputHelper();
            helper.RecenterPressed += () => pressed.Set();
            Controller.Press(UserIndex.One, combo);
            // The combo is held for 200 ms and then released. The event is awaited for up to 2 s,
            // so a helper that polls has time to see both the press and the release.
            Thread.Sleep(200);
            Controller.Press(UserIndex.One, GamepadButtonFlags.None);
            Assert.True(pressed.Wait(2000));
        });
    }
}
