using System.Windows.Forms;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using SharpDX.XInput;

namespace NORRARO.Vridge.SharedUtils.Settings.Partials
{
    /// <summary>
    /// A shortcut: a keyboard key with modifiers, or a gamepad button combination.
    /// </summary>
    public class Hotkey
    {
        public Keys Key { get; set; }
        public KeyModifiers Modifiers { get; set; }
        public GamepadButtonFlags GamepadCombo { get; set; }

        public Hotkey() { }

        public Hotkey(GamepadButtonFlags gamepadCombo) { GamepadCombo = gamepadCombo; }

        /// <summary>key is a Windows virtual-key code; modifiers are KeyModifiers flags.</summary>
        public Hotkey(int key, int modifiers)
        {
            Key = (Keys)key;
            Modifiers = (KeyModifiers)modifiers;
        }

        public override bool Equals(object obj) => obj is Hotkey h && h.Key == Key && h.Modifiers == Modifiers && h.GamepadCombo == GamepadCombo;
        public override int GetHashCode() => ((int)Key * 397) ^ ((int)Modifiers * 31) ^ GamepadCombo.GetHashCode();
    }
}
