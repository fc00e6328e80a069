using System;
using System.Collections.Generic;
using NORRARO.Vridge.API.Client.Messages.OpenVR;
using NORRARO.Vridge.API.Server.Services.Interfaces.RPC.Tracking;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Gamewarp;
using NORRARO.Vridge.Transmission.Diagnostic;
using NORRARO.Vridge.Transmission.Utils;
using SharpDX;
using WindowsInput.Native;
using VRController = NORRARO.Vridge.API.Server.VridgeInterop.OpenVR.VRController;

namespace NORRARO.Vridge.Transmission.Gamewarp
{
    /// <summary>
    /// Turns poses into the desktop game's input by the mapping in GamewarpSettings: head turns
    /// move the mouse (PointsPerDeg mouse points per degree of yaw and pitch, optionally with a
    /// mouse button held); controller buttons press their mapped keys and the thumb either presses
    /// the four D-pad keys or moves the mouse.
    /// </summary>
    internal class GamewarpInput
    {
        // OpenVR button ids, as the driver's button mask numbers them.
        private const int SystemButton = 0, MenuButton = 1, GripButton = 2, TouchpadButton = 32, TriggerButton = 33;

        // Virtual-key codes of the left and right mouse buttons.
        private const VirtualKeyCode LeftMouseButton = (VirtualKeyCode)0x01, RightMouseButton = (VirtualKeyCode)0x02;

        /// <summary>Mouse points per sample at full thumb deflection and sensitivity 1.</summary>
        private const float MousePadPointsPerSample = 10f;

        private readonly Action<int, int> moveMouse;
        private readonly Action<VirtualKeyCode, bool> setKey;
        private readonly object sync = new object();

        private float? lastYaw, lastPitch;
        private float remainderX, remainderY;

        /// <summary>Keys down, each with the sources (controller id, or -1 for a held mouse button) holding it.</summary>
        private readonly Dictionary<VirtualKeyCode, HashSet<(int source, string action)>> keysDown =
            new Dictionary<VirtualKeyCode, HashSet<(int, string)>>();

        public GamewarpInput(Action<int, int> moveMouse, Action<VirtualKeyCode, bool> setKey)
        {
            this.moveMouse = moveMouse;
            this.setKey = setKey;
        }

        public void OnHeadPose(IPosePair pose)
        {
            if (pose?.Orientation == null)
                return;

            var settings = VridgeSettings.Current.GamewarpSettings;
            var forward = Math3D.QuatMulVector(pose.Orientation.Value, Vector3.ForwardRH);
            // Yaw grows turning left, pitch grows looking up (degrees).
            var yaw = (float)(Math.Atan2(-forward.X, -forward.Z) * 180 / Math.PI);
            var pitch = (float)(Math.Asin(Math3D.Clamp(forward.Y, -1f, 1f)) * 180 / Math.PI);

            lock (sync)
            {
                Hold(LeftMouseButton, settings.HoldLeftMouseButton);
                Hold(RightMouseButton, settings.HoldRightMouseButton);

                if (lastYaw.HasValue)
                {
                    var deltaYaw = yaw - lastYaw.Value;
                    if (deltaYaw > 180) deltaYaw -= 360;
                    if (deltaYaw < -180) deltaYaw += 360;
                    var deltaPitch = pitch - lastPitch.Value;

                    // Turning right moves the mouse right, looking up moves it up (screen y grows down).
                    Move(-deltaYaw * settings.PointsPerDeg.X, -deltaPitch * settings.PointsPerDeg.Y);
                    Counters.GamewarpHeadInputEnabledTicks.Hit();
                }

                lastYaw = yaw;
                lastPitch = pitch;
            }
        }

        public void OnControllerData(VRController controller)
        {
            var settings = VridgeSettings.Current.GamewarpSettings;
            if (!settings.ControllersEnabled)
                return;

            // Role 1 is the left hand.
            var mapping = controller.Role == 1 ? settings.LeftControllerMapping : settings.RightControllerMapping;
            var state = controller.ButtonState;
            var id = controller.ControllerId;

            lock (sync)
            {
                SetKey(id, nameof(mapping.Thumb), mapping.Thumb, IsPressed(state, TouchpadButton));
                SetKey(id, nameof(mapping.Trigger), mapping.Trigger, IsPressed(state, TriggerButton));
                SetKey(id, nameof(mapping.Menu), mapping.Menu, IsPressed(state, MenuButton));
                SetKey(id, nameof(mapping.System), mapping.System, IsPressed(state, SystemButton));
                SetKey(id, nameof(mapping.Grip), mapping.Grip, IsPressed(state, GripButton));

                var x = state.rAxis0.x;
                var y = state.rAxis0.y;
                var isDPad = mapping.ThumbRole == GamewarpControllerMapping.EThumbRole.DPad;
                var dz = mapping.DPadDeadzone;
                SetKey(id, nameof(mapping.DPadLeft), mapping.DPadLeft, isDPad && x < -dz);
                SetKey(id, nameof(mapping.DPadRight), mapping.DPadRight, isDPad && x > dz);
                SetKey(id, nameof(mapping.DPadUp), mapping.DPadUp, isDPad && y > dz);
                SetKey(id, nameof(mapping.DPadDown), mapping.DPadDown, isDPad && y < -dz);

                if (mapping.ThumbRole == GamewarpControllerMapping.EThumbRole.MousePad &&
                    Math.Sqrt(x * x + y * y) > mapping.MousePadDeadzone)
                {
                    var scale = MousePadPointsPerSample * mapping.MousePadSensitivity;
                    Move(x * scale, -y * scale);
                }
            }
        }

        /// <summary>
        /// Lets go of every key and button this input holds and forgets the head reference, so the
        /// next pose after a restart does not jump the mouse.
        /// </summary>
        public void Release()
        {
            lock (sync)
            {
                lastYaw = lastPitch = null;
                remainderX = remainderY = 0;
                if (keysDown.Count == 0)
                    return;
                foreach (var key in keysDown.Keys)
                    setKey(key, false);
                keysDown.Clear();
            }
        }

        private static bool IsPressed(VRControllerState_t state, int button) => (state.ulButtonPressed & (1UL << button)) != 0;

        /// <summary>Moves by whole points; the fractions carry over to the next move.</summary>
        private void Move(float dx, float dy)
        {
            remainderX += dx;
            remainderY += dy;
            var x = (int)remainderX;
            var y = (int)remainderY;
            remainderX -= x;
            remainderY -= y;
            if (x != 0 || y != 0)
                moveMouse(x, y);
        }

        private void Hold(VirtualKeyCode button, bool hold) => SetKey(-1, "Hold", button, hold);

        /// <summary>
        /// Sends a key down when its first holder presses it and a key up when its last holder lets
        /// go; unmapped keys (0) are skipped.
        /// </summary>
        private void SetKey(int source, string action, VirtualKeyCode key, bool pressed)
        {
            if (key == 0)
                return;

            keysDown.TryGetValue(key, out var holders);
            if (pressed)
            {
                if (holders == null)
                {
                    keysDown[key] = holders = new HashSet<(int, string)>();
                    setKey(key, true);
                }
                holders.Add((source, action));
            }
            else if (holders != null && holders.Remove((source, action)) && holders.Count == 0)
            {
                keysDown.Remove(key);
                setKey(key, false);
            }
        }
    }
}
