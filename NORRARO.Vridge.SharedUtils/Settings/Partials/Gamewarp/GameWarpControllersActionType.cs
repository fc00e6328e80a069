/*
 * Controls of the left and right controllers, nine per hand in matching order, so each right-hand
 * value equals its left-hand counterpart plus nine.
 */
namespace NORRARO.Vridge.SharedUtils.Settings.Partials.Gamewarp
{
    public enum GameWarpControllersActionType
    {
        LeftThumb,
        LeftTrigger,
        LeftMenu,
        LeftSystem,
        LeftGrip,
        LeftDPadLeft,
        LeftDPadRight,
        LeftDPadUp,
        LeftDPadDown,
        RightThumb,
        RightTrigger,
        RightMenu,
        RightSystem,
        RightGrip,
        RightDPadLeft,
        RightDPadRight,
        RightDPadUp,
        RightDPadDown,
    }
}
