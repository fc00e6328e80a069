using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.Transmission.IO;
using NORRARO.Vridge.Transmission.IO.Capture.Sources.Desktop;

namespace NORRARO.Vridge.Transmission.Gamewarp
{
    /// <summary>
    /// Gamewarp plays a desktop game in the headset: the desktop is captured (DesktopSource) and the
    /// head and controller poses drive the game's mouse and keys. Input is there only while the
    /// desktop is the capture source and the user allowed input simulation; otherwise poses pass by.
    /// </summary>
    internal class GamewarpSystem
    {
        private readonly GamewarpInput input = new GamewarpInput(InputSender.MoveMouse, InputSender.SetKey);

        public GamewarpInput Input
        {
            get
            {
                if (Router.Instance.CaptureSource is DesktopSource && VridgeSettings.Current.GamewarpInputSimulationAllowed)
                    return input;

                // Gamewarp stopped (or input was disallowed): let go of anything still pressed.
                input.Release();
                return null;
            }
        }
    }
}
