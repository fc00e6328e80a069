using System.Numerics;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;
using WindowsInput.Native;

namespace NORRARO.Vridge.SharedUtils.Settings.Partials.Gamewarp
{
    /// <summary>
    /// Gamewarp (flat games shown in the headset): the warp of the game image, the mouse look
    /// sensitivity and the keys each emulated controller button presses.
    /// </summary>
    public class GamewarpSettings
    {
        public float WarpScale { get; set; } = 1f;
        public AspectRatio WarpAspectRatio { get; set; } = AspectRatio.PreserveFit;
        /// <summary>Mouse points per degree of head rotation, horizontally (X) and vertically (Y).</summary>
        public Vector2 PointsPerDeg { get; set; } = new Vector2(10, 10);
        public bool Reprojection { get; set; }
        public bool RollCorrection { get; set; }
        public ContentType ContentType { get; set; } = ContentType.Normal;
        public bool ControllersEnabled { get; set; }
        public bool HoldLeftMouseButton { get; set; }
        public bool HoldRightMouseButton { get; set; }
        public GamewarpControllerMapping LeftControllerMapping { get; set; } = new GamewarpControllerMapping { ThumbRole = GamewarpControllerMapping.EThumbRole.DPad };
        public GamewarpControllerMapping RightControllerMapping { get; set; } = new GamewarpControllerMapping { ThumbRole = GamewarpControllerMapping.EThumbRole.MousePad };

        public static GamewarpSettings Default => new GamewarpSettings();

        public GamewarpSettings GetCopy() => ChangedProperties.Copy(this);

        public override bool Equals(object obj) => obj is GamewarpSettings && ChangedProperties.SameJson(this, obj);
        public override int GetHashCode() => WarpScale.GetHashCode();
    }

    /// <summary>The keys one emulated controller presses (Windows virtual-key codes).</summary>
    public class GamewarpControllerMapping
    {
        /// <summary>What the thumb pad does: press the four D-pad keys, or move the mouse.</summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public enum EThumbRole
        {
            DPad,
            MousePad
        }

        public EThumbRole ThumbRole { get; set; }
        public VirtualKeyCode Thumb { get; set; }
        public VirtualKeyCode Trigger { get; set; }
        public VirtualKeyCode Menu { get; set; }
        public VirtualKeyCode System { get; set; }
        public VirtualKeyCode Grip { get; set; }
        public VirtualKeyCode DPadLeft { get; set; }
        public VirtualKeyCode DPadRight { get; set; }
        public VirtualKeyCode DPadUp { get; set; }
        public VirtualKeyCode DPadDown { get; set; }
        public float DPadDeadzone { get; set; } = 0.3f;
        public float MousePadDeadzone { get; set; } = 0.1f;
        public float MousePadSensitivity { get; set; } = 1f;
    }
}
