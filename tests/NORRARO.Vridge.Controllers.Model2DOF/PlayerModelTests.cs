using System;
using System.Collections.Generic;
using System.Threading;
using NORRARO.Shared.Config.Vridge.Network;
using NORRARO.Vridge.API.Client.Messages.v3.HeadTracking.Requests;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC;
using NORRARO.Tests._010;
using NORRARO.Tests._013;
using NORRARO.Tests._014;
using NORRARO.Vridge.Controllers.Model2DOF;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;
using SharpDX;
using Stubs.Driver;
using Xunit;
using DriverController = NORRARO.Vridge.API.Server.VridgeInterop.OpenVR.VRController;

namespace NORRARO.Tests._007
{
    /// <summary>
    /// What the driver stand-in on the server started in-process last got from the controller emulators: the head
    /// pose and each controller by id. The emulators' settings are set and saved first (the server reloads the file).
    /// </summary>
    internal class ControllerRig : IDisposable
    {
        private readonly string oldDirectory = Environment.CurrentDirectory;
        private readonly Driver driver;
        public Quaternion HeadRotation;
        public Vector3 HeadPosition;
        public readonly Dictionary<int, DriverController> Controllers = new Dictionary<int, DriverController>();
        /// <summary>Stops the emulator under test, so that a failed test leaves the endpoints to the next.</summary>
        public Action Stop;

        public ControllerRig(Action<VridgeSettings> settings)
        {
            Environment.CurrentDirectory = StreamingServer.Folder;
            driver = TrackingApiTests.SharedDriver();
            VridgeSettings.Current.MouseKeyboardControllerSettings = MouseKeyboardSettings.Default;
            VridgeSettings.Current.GamepadControllerSettings = XboxSettings.Default;
            settings(VridgeSettings.Current);
            VridgeSettings.Save();
            Thread.Sleep(500);
        }

        public void Dispose()
        {
            Stop?.Invoke();
            VridgeSettings.Current.MouseKeyboardControllerSettings = MouseKeyboardSettings.Default;
            VridgeSettings.Current.GamepadControllerSettings = XboxSettings.Default;
            VridgeSettings.Save();
            Thread.Sleep(300);
            Environment.CurrentDirectory = oldDirectory;
        }

        /// <summary>Takes what the driver got until the condition holds (false after timeoutMs).</summary>
        public bool WaitUntil(Func<bool> condition, int timeoutMs = 5000) => TrackingApiTests.WaitUntil(() =>
        {
            while (driver.Received.TryTake(out var p))
                if (p.Type == PacketType.HeadOrientation && p.Length == 32)
                {
                    var f = Driver.HeadPose(p);
                    (HeadRotation, HeadPosition) = (new Quaternion(f[0], f[1], f[2], f[3]), new Vector3(f[4], f[5], f[6]));
                }
                else if (p.Type == PacketType.ControllerData)
                {
                    var c = TrackingApiTests.Controller(p);
                    Controllers[c.ControllerId] = c;
                }
            return condition();
        }, timeoutMs);

        /// <summary>A controller's position in the head's space.</summary>
        public Vector3 Offset(int id)
        {
            var m = Controllers[id].OrientationMatrix;
            return Vector3.Transform(new Vector3(m[3], m[7], m[11]) - HeadPosition, Quaternion.Invert(HeadRotation));
        }

        public bool Pressed(int id, int button) => Controllers.TryGetValue(id, out var c) && (c.ButtonState.ulButtonPressed & 1UL << button) != 0;

        public static bool Near(double a, double b) => Math.Abs(a - b) < 1e-3;
    }

    /// <summary>The 2-DOF body model (007) on the server, stepped by the test.</summary>
    [Collection("VridgeSettings")]
    public class PlayerModelTests
    {
        private static Model2DOFSettings Body(VridgeSettings s) => s.MouseKeyboardControllerSettings.Model2DOFSettings;

        [Fact]
        public void WalksJumpsAndCrouchesAsTheSettingsSay() => SettingsReloads.Run(() =>
        {
            using (var rig = new ControllerRig(s =>
                   {
                       var b = Body(s);
                       (b.MovementSpeed, b.Gravity, b.JumpVelocity, b.CrouchDistance, b.CrouchingTimeMiliseconds) = (2, 10, 3, 0.4, 200);
                   }))
            {
                var model = new PlayerModel("Keyboard Controller", 500);
                rig.Stop = model.Disconnect;
                model.Reconnect();
                model.Update(20);
                double Step(Action move, long ms)
                {
                    var from = model.PlayerPosition;
                    move();
                    model.Update(ms);
                    return Math.Round((model.PlayerPosition - from).Length, 3);
                }

                // Forward and sideways together go no faster than the speed; a slower analog input is kept.
                Assert.Equal(1, Step(() => { model.MoveForward(1); model.StrafeRight(1); }, 500));
                Assert.Equal(0.5, Step(() => model.MoveBackward(0.25), 1000));
                Assert.Equal(0, model.PlayerPosition.Y);
                var at = model.PlayerPosition;
                Assert.True(rig.WaitUntil(() => ControllerRig.Near(rig.HeadPosition.X, at.X) && ControllerRig.Near(rig.HeadPosition.Z, at.Z)), "the head pose at the driver: " + rig.HeadPosition);

                // A jump: up at the jump velocity, slowed by gravity, back to the ground; no crouch in the air.
                model.Jump();
                var heights = new List<double>();
                for (var i = 0; i < 7; i++)
                {
                    model.Crouch();
                    model.Update(100);
                    heights.Add(Math.Round(model.PlayerPosition.Y, 3));
                }
                Assert.Equal(new[] { 0.3, 0.5, 0.6, 0.6, 0.5, 0.3, 0 }, heights);

                // Crouching goes down by the depth over the crouch time, no deeper, blocks jumps, and comes back up.
                heights.Clear();
                for (var i = 0; i < 5; i++)
                {
                    if (i < 3) { model.Crouch(); model.Jump(); }
                    model.Update(100);
                    heights.Add(Math.Round(model.PlayerPosition.Y, 3));
                }
                Assert.Equal(new[] { -0.2, -0.4, -0.4, -0.2, 0 }, heights);

                // Facing back (a half turn from the phone), forward goes along +Z.
                void Face(float yaw) => StreamingServer.Router.Tracking.Head.SubmitHeadTrackingData((int)HeadTrackingRequest.Task.RotationalLaserMatrix,
                    TrackingApiTests.Bytes(TrackingApiTests.Matrix16(Quaternion.RotationYawPitchRoll(yaw, 0, 0), Vector3.Zero)), TrackingSampleSource.Internal);
                Face((float)Math.PI);
                try
                {
                    model.Update(20);
                    var from = model.PlayerPosition;
                    model.MoveForward(1);
                    model.Update(500);
                    var moved = model.PlayerPosition - from;
                    Assert.True(ControllerRig.Near(moved.X, 0) && ControllerRig.Near(moved.Z, 1), $"moved by {moved.X}, {moved.Z}");
                }
                finally { Face(0); }
            }
        });

        [Fact]
        public void SpecialActionsStayWithinTheirLimitsAndDisabledControllersAreNotSent() => SettingsReloads.Run(() =>
        {
            using (var rig = new ControllerRig(s =>
                   {
                       var b = Body(s);
                       (b.ArmsExtensionSpeed, b.ShouldersWidthChangeSpeed, b.HeadShoulderDistanceChangeSpeed, b.ControllersTiltingSpeed) = (10, 10, 10, 1000);
                       b.IsLeftControllerEnabled = false;
                   }))
            {
                var model = new PlayerModel("Keyboard Controller", 600);
                rig.Stop = model.Disconnect;
                model.Reconnect();
                // The right hand (id 601) sits at half the shoulder width, below the head, at arm's length in front.
                void Expect(double shoulders, double headShoulders, double arms, Action change = null)
                {
                    change?.Invoke();
                    model.Update(1000);
                    Assert.True(rig.WaitUntil(() => rig.Controllers.ContainsKey(601) &&
                        Vector3.Distance(rig.Offset(601), new Vector3((float)shoulders / 2, (float)-headShoulders, (float)-arms)) < 1e-3),
                        rig.Controllers.ContainsKey(601) ? "right hand at " + rig.Offset(601) : "no right hand");
                }

                Expect(0.5, 0.2, 0.5);
                Assert.Equal(0, Tilt());
                Expect(0.5, 0.2, 0.8, model.IncreaseArmsLength);
                Expect(0.5, 0.2, 0.2, model.DecreaseArmsLength);
                Expect(0.8, 0.2, 0.2, model.IncreaseShouldersWidth);
                Expect(0.2, 0.2, 0.2, model.DecreaseShouldersWidth);
                Expect(0.2, 0.5, 0.2, model.IncreaseHeadShouldersDistance);
                Expect(0.2, -0.5, 0.2, model.DecreaseHeadShouldersDistance);

                // Hands tilt up to half a turn, relative to the head.
                double Tilt()
                {
                    var hand = Quaternion.Invert(Quaternion.RotationMatrix(new Matrix(rig.Controllers[601].OrientationMatrix)));
                    return Math.Round((Quaternion.Invert(rig.HeadRotation) * hand).Angle * 180 / Math.PI);
                }
                model.IncreaseHandTilt();
                model.Update(1000);
                Assert.True(rig.WaitUntil(() => Tilt() == 180), "tilt " + Tilt());

                Assert.False(rig.Controllers.ContainsKey(600), "the left hand is off in the settings");
            }
        });
    }
}
