/*
 * Tests GamewarpInput, which turns head poses into mouse moves and controller buttons and thumb
 * positions into key presses. It is given two callbacks that record each move and each key change
 * in lists. Tests that change Gamewarp settings put a copy into VridgeSettings.Current inside
 * SettingsReloads.Run and restore the saved settings at the end. A last test checks that DRM
 * refuses Gamewarp when no premium data is loaded.
 */
using System.Collections.Generic;
using System.Numerics;
using NORRARO.Tests._010;
using NORRARO.Vridge.API.Client.Messages.OpenVR;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Gamewarp;
using NORRARO.Vridge.Transmission.Gamewarp;
using NORRARO.Vridge.Transmission.IO.Processing.Tracking;
using NORRARO.Vridge.Transmission.Utils;
using WindowsInput.Native;
using Xunit;
using VRController = NORRARO.Vridge.API.Server.VridgeInterop.OpenVR.VRController;

namespace NORRARO.Tests._013
{
    [Collection("VridgeSettings")]
    public class GamewarpTests
    {
        readonly List<(int dx, int dy)> moves = new List<(int, int)>();
        readonly List<(VirtualKeyCode key, bool down)> keys = new List<(VirtualKeyCode, bool)>();

        GamewarpInput NewInput()
        {
            // A test run again after a settings reload starts with nothing recorded.
            moves.Clear();
            keys.Clear();
            return new GamewarpInput((x, y) => moves.Add((x, y)), (k, d) => keys.Add((k, d)));
        }

        /// <summary>
        /// A head pose with no position, built from yaw and pitch in degrees; as the first test
        /// reads it, negative yaw is a turn to the right.
        /// </summary>
        static PosePair Head(float yawDeg, float pitchDeg) =>
            new PosePair(SharpDX.Quaternion.RotationYawPitchRoll(SharpDX.MathUtil.DegreesToRadians(yawDeg), SharpDX.MathUtil.DegreesToRadians(pitchDeg), 0), SharpDX.Vector3.Zero);

        [Fact]
        public void HeadTurnsMoveTheMouseByPointsPerDegreeWithTheChosenButtonHeld() => SettingsReloads.Run(() =>
        {
            var saved = VridgeSettings.Current.GamewarpSettings;
            var settings = VridgeSettings.Current.GamewarpSettings = saved.GetCopy();
            // At these rates 3 degrees of yaw gives (30, 0), and upward pitch comes out as a
            // negative dy.
            settings.PointsPerDeg = new Vector2(10, 5);
            settings.HoldRightMouseButton = true;
            var input = NewInput();

            input.OnHeadPose(Head(0, 0));
            input.OnHeadPose(Head(-3, 0));   // 3 degrees to the right
            input.OnHeadPose(Head(-3, 2.1f)); // then 2.1 degrees up: 10 whole points, 0.5 kept
            input.OnHeadPose(Head(-3.07f, 2.1f)); // 0.7 point: kept for later, no move
            input.OnHeadPose(Head(-3.14f, 2.1f)); // 1.4 points: one moved, 0.4 kept

            // Fractions carry over between poses: 0.7 plus another 0.7 makes the 1.4 that moves
            // one point. The moves are therefore 30 right, 10 up and 1 right.
            Assert.Equal(new[] { (30, 0), (0, -10), (1, 0) }, moves);
            // The chosen button goes down once and is not pressed again across the later poses.
            Assert.Equal(new[] { ((VirtualKeyCode)2, true) }, keys);

            input.Release();
            Assert.Equal(((VirtualKeyCode)2, false), keys[1]);
            VridgeSettings.Current.GamewarpSettings = saved;
        });

        [Fact]
        public void ControllerButtonsAndThumbPressTheMappedKeysOncePerPress() => SettingsReloads.Run(() =>
        {
            var saved = VridgeSettings.Current.GamewarpSettings;
            var settings = VridgeSettings.Current.GamewarpSettings = saved.GetCopy();
            settings.ControllersEnabled = true;
            var left = settings.LeftControllerMapping;   // thumb role: D-pad
            left.Trigger = (VirtualKeyCode)0x20;
            left.DPadLeft = (VirtualKeyCode)0x41;
            var input = NewInput();

            // Builds a state for controller 7 in the left role from a pressed-button bit mask and
            // the thumb's x axis.
            VRController Left(ulong pressed, float x) => new VRController
            {
                ControllerId = 7, Role = 1,
                ButtonState = new VRControllerState_t { ulButtonPressed = pressed, rAxis0 = new VRControllerAxis_t { x = x } }
            };

            // Bit 33 is the trigger in this test. A thumb at -0.2 presses nothing, while -0.9 on
            // the next update presses D-pad left.
            input.OnControllerData(Left(1UL << 33, -0.2f)); // trigger down, thumb within the dead zone
            input.OnControllerData(Left(1UL << 33, -0.9f)); // thumb pushed left
            input.OnControllerData(Left(0, 0));             // all let go

            // Each key goes down once while it is held across two updates, and up once when
            // released, with the trigger first, then D-pad left.
            Assert.Equal(new[]
            {
                ((VirtualKeyCode)0x20, true), ((VirtualKeyCode)0x41, true),
                ((VirtualKeyCode)0x20, false), ((VirtualKeyCode)0x41, false)
            }, keys);
            Assert.Empty(moves);

            // With controllers switched off, a pressed trigger records no key, so the count stays
            // at the four above.
            settings.ControllersEnabled = false;
            input.OnControllerData(Left(1UL << 33, 0));
            Assert.Equal(4, keys.Count);
            VridgeSettings.Current.GamewarpSettings = saved;
        });

        [Fact]
        public void WithoutALicenceGamewarpIsRefused()
        {
            // No Config/service.bin here: the premium data never loads.
            Assert.False(DRM.CanUseGamewarp());
        }
    }
}
