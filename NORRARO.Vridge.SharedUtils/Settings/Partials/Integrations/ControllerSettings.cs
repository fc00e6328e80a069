/*
 * Defines the settings for the mouse-keyboard and gamepad controller emulations. Each holds its
 * own 2-DOF model settings and a table that binds every action to a key, mouse button or gamepad
 * button, filled with defaults at construction. ChangedProperties serialises settings into JSON
 * trees, with enums written as names. Copies are made by a JSON round trip, equality by deep
 * comparison of the trees, and change lists by walking both trees and naming every differing leaf
 * by its dotted path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using SharpDX.XInput;

namespace NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations
{
    /// <summary>
    /// The 2-DOF player model of the emulated controllers (007), held by both the mouse-keyboard
    /// and the gamepad settings. Lengths are metres, speeds are per second (007 scales them by the
    /// time step).
    /// </summary>
    public class Model2DOFSettings
    {
        public SpecialActionType ChosenSpecialActionType { get; set; } = SpecialActionType.ExtendArms;
        public bool IsMovementEnabled { get; set; } = true;
        public bool IsLeftControllerEnabled { get; set; } = true;
        public bool IsRightControllerEnabled { get; set; } = true;
        public bool DelayLeftSystemPress { get; set; }
        public bool DelayRightSystemPress { get; set; }
        public double Gravity { get; set; } = 9.81;
        public double JumpVelocity { get; set; } = 3;
        public double CrouchDistance { get; set; } = 0.5;
        public double CrouchingTimeMiliseconds { get; set; } = 250;
        public double MovementSpeed { get; set; } = 2;
        public double MaxArmsLength { get; set; } = 0.8;
        public double MinArmsLength { get; set; } = 0.2;
        public double MaxShouldersWidth { get; set; } = 0.8;
        public double MinShouldersWidth { get; set; } = 0.2;
        public double MaxHeadShoulderDistance { get; set; } = 0.5;
        /// <summary>
        /// Both head-shoulder bounds default to 0.5, so the default range holds a single value.
        /// </summary>
        public double MinHeadShoulderDistance { get; set; } = 0.5;
        public double ArmsExtensionSpeed { get; set; } = 0.01;
        public double ControllersTiltingSpeed { get; set; } = 1;
        public double HeadShoulderDistanceChangeSpeed { get; set; } = 0.01;
        public double ShouldersWidthChangeSpeed { get; set; } = 0.01;

        /// <summary>
        /// Each read builds a new instance, so no two holders share one.
        /// </summary>
        public static Model2DOFSettings Default => new Model2DOFSettings();
    }

    public class MouseKeyboardSettings
    {
        public bool IsEnabled { get; set; }
        public bool InvertMouseWheel { get; set; }
        /// <summary>
        /// Default gives this object its own model settings, not one shared with XboxSettings.
        /// </summary>
        public Model2DOFSettings Model2DOFSettings { get; set; } = Model2DOFSettings.Default;

        /// <summary>One entry for every action.</summary>
        public Dictionary<Model2DOFActionTypes, ActionBindings> ButtonBindings { get; set; } =
            Enum.GetValues(typeof(Model2DOFActionTypes)).Cast<Model2DOFActionTypes>().ToDictionary(a => a, DefaultBinding);

        /// <summary>
        /// Movement, jump and crouch get W, S, A, D, Space and C, and the two triggers get the left
        /// and right mouse buttons. Every other action gets an empty ActionBindings.
        /// </summary>
        static ActionBindings DefaultBinding(Model2DOFActionTypes action)
        {
            switch (action)
            {
                case Model2DOFActionTypes.MoveForward: return new ActionBindings { KeyBinding = Keys.W };
                case Model2DOFActionTypes.MoveBackward: return new ActionBindings { KeyBinding = Keys.S };
                case Model2DOFActionTypes.StrafeLeft: return new ActionBindings { KeyBinding = Keys.A };
                case Model2DOFActionTypes.StrafeRight: return new ActionBindings { KeyBinding = Keys.D };
                case Model2DOFActionTypes.Jump: return new ActionBindings { KeyBinding = Keys.Space };
                case Model2DOFActionTypes.Crouch: return new ActionBindings { KeyBinding = Keys.C };
                case Model2DOFActionTypes.LeftControllerTriggerPress: return new ActionBindings { MouseBinding = MouseButtons.Left };
                case Model2DOFActionTypes.RightControllerTriggerPress: return new ActionBindings { MouseBinding = MouseButtons.Right };
                default: return new ActionBindings();
            }
        }

        public static MouseKeyboardSettings Default => new MouseKeyboardSettings();

        /// <summary>
        /// This is a deep copy by JSON round trip, so changing the copy, including its
        /// dictionaries, leaves this object unchanged.
        /// </summary>
        public MouseKeyboardSettings GetCopy() => ChangedProperties.Copy(this);

        /// <summary>Names each changed sub-setting as "propName.Sub[.Sub...]".</summary>
        public static IEnumerable<string> GetChangedProperties(string propName, MouseKeyboardSettings a, MouseKeyboardSettings b) => ChangedProperties.Of(propName, a, b);
    }

    public class XboxSettings
    {
        public bool IsEnabled { get; set; }
        public Model2DOFSettings Model2DOFSettings { get; set; } = Model2DOFSettings.Default;

        /// <summary>One entry for every action; None leaves the action unbound.</summary>
        public Dictionary<Model2DOFActionTypes, GamepadButtonFlags> ButtonBindings { get; set; } =
            Enum.GetValues(typeof(Model2DOFActionTypes)).Cast<Model2DOFActionTypes>().ToDictionary(a => a, DefaultBinding);

        /// <summary>
        /// Grips map to the shoulder buttons and the menu presses to Back and Start; any action not
        /// listed gets None.
        /// </summary>
        static GamepadButtonFlags DefaultBinding(Model2DOFActionTypes action)
        {
            switch (action)
            {
                case Model2DOFActionTypes.MoveForward: return GamepadButtonFlags.DPadUp;
                case Model2DOFActionTypes.MoveBackward: return GamepadButtonFlags.DPadDown;
                case Model2DOFActionTypes.StrafeLeft: return GamepadButtonFlags.DPadLeft;
                case Model2DOFActionTypes.StrafeRight: return GamepadButtonFlags.DPadRight;
                case Model2DOFActionTypes.Jump: return GamepadButtonFlags.A;
                case Model2DOFActionTypes.Crouch: return GamepadButtonFlags.B;
                case Model2DOFActionTypes.LeftControllerGripPress: return GamepadButtonFlags.LeftShoulder;
                case Model2DOFActionTypes.RightControllerGripPress: return GamepadButtonFlags.RightShoulder;
                case Model2DOFActionTypes.LeftControllerMenuPress: return GamepadButtonFlags.Back;
                case Model2DOFActionTypes.RightControllerMenuPress: return GamepadButtonFlags.Start;
                default: return GamepadButtonFlags.None;
            }
        }

        public static XboxSettings Default => new XboxSettings();

        public XboxSettings GetCopy() => ChangedProperties.Copy(this);

        /// <summary>
        /// This is the same dotted-path diff as for MouseKeyboardSettings, and dictionary keys
        /// appear as path segments, e.g. propName.ButtonBindings.Jump.
        /// </summary>
        public static IEnumerable<string> GetChangedProperties(string propName, XboxSettings a, XboxSettings b) => ChangedProperties.Of(propName, a, b);
    }

    /// <summary>Compares and copies settings through their JSON form.</summary>
    static class ChangedProperties
    {
        /// <summary>
        /// StringEnumConverter writes enums as names, so the compared trees hold names rather than
        /// numbers. Replace makes deserialisation assign new objects and collections instead of
        /// filling the ones the constructor already created with defaults.
        /// </summary>
        static readonly JsonSerializer Serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            Converters = { new StringEnumConverter() },
            ObjectCreationHandling = ObjectCreationHandling.Replace
        });

        /// <summary>
        /// A null object becomes a JSON null token, so Diff and SameJson compare it like any other
        /// value.
        /// </summary>
        static JToken ToJson(object o) => o == null ? JValue.CreateNull() : JToken.FromObject(o, Serializer);

        /// <summary>
        /// T passes through its JSON form, so only what serialises is copied.
        /// </summary>
        public static T Copy<T>(T o) => ToJson(o).ToObject<T>(Serializer);

        /// <summary>The dotted path of every leaf value that differs, starting with propName.</summary>
        public static IEnumerable<string> Of(string propName, object a, object b)
        {
            var changed = new List<string>();
            Diff(propName, ToJson(a), ToJson(b), changed);
            return changed;
        }

        /// <summary>
        /// Recursion continues only while both sides are objects. Arrays, plain values, and an
        /// object set against null or a value are compared whole and reported as a single path.
        /// </summary>
        static void Diff(string path, JToken a, JToken b, List<string> changed)
        {
            if (a is JObject oa && b is JObject ob)
            {
                // The union of names covers a property that exists on one side only: the indexer
                // gives null for the missing side, DeepEquals fails and the path is reported.
                // Example: if only Gravity differs, Of("Mouse", a, b) yields just
                // "Mouse.Model2DOFSettings.Gravity".
                foreach (var name in oa.Properties().Select(p => p.Name).Union(ob.Properties().Select(p => p.Name)))
                    Diff(path + "." + name, oa[name], ob[name], changed);
            }
            else if (!JToken.DeepEquals(a, b))
            {
                changed.Add(path);
            }
        }

        /// <summary>Value equality through the JSON form.</summary>
        public static bool SameJson(object a, object b) => JToken.DeepEquals(ToJson(a), ToJson(b));
    }
}
