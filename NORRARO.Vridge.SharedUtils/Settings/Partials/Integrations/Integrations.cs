/*
 * Action identifiers for input mapping. SpecialActionType names four adjustable quantities.
 * Model2DOFActionTypes names movement, adjustment, controller-press and touch-mode actions and is
 * stored in JSON by name, so saved mappings survive reordering. SpecialActionType has no
 * converter, so default Json.NET would store its number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Mobile;

namespace NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations
{
    public enum SpecialActionType
    {
        ExtendArms,
        HeadShouldersDistance,
        HandsTilt,
        ShoulderWidth
    }

    [JsonConverter(typeof(StringEnumConverter))]
    public enum Model2DOFActionTypes
    {
        MoveForward,
        MoveBackward,
        StrafeLeft,
        StrafeRight,
        Jump,
        Crouch,
        SpecialNext,
        SpecialPrevious,
        SpecialIncrease,
        SpecialDecrease,
        SpecialHandsTilt,
        SpecialArmsLength,
        SpecialShouldersWidth,
        SpecialHeadShoulderDistance,
        LeftControllerTriggerPress,
        RightControllerTriggerPress,
        LeftControllerSystemPress,
        RightControllerSystemPress,
        LeftControllerMenuPress,
        RightControllerMenuPress,
        LeftControllerTouchpadPress,
        RightControllerTouchpadPress,
        LeftControllerGripPress,
        RightControllerGripPress,
        EnableTouchMode
    }
}
