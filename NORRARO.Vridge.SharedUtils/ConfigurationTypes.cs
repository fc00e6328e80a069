/*
 * Small shared types: a one-argument event delegate, login and DLC kinds, a process exit code, and
 * a record tying a hotkey action to its Hotkey and an ID.
 */
using System;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using Point = System.Drawing.Point;

namespace NORRARO.Vridge.SharedUtils
{
    public delegate void SimpleEventHandler<TEventArgs>(TEventArgs e);

    public enum LoginType { Any, Full, Demo }

    public enum ExitCodes
    {
        ErrorEnetHostInitFailed = -100100
    }

    public enum DlcType
    {
        Unknown = -1,
        Gamewarp = 2677770
    }

    public struct RegisteredHotkey
    {
        public VridgeHotkeys Type;
        public Hotkey Hotkey;
        public int ID;
    }
}
