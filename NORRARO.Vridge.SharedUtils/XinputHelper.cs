/*
 * Polls the first XInput controller on a background thread every 20 ms and raises events from
 * button transitions. RecenterPressed fires when the held buttons stop exactly matching the
 * recenter combo. While any button is held, states are ORed into cumulativeButtonState; when all
 * buttons are released, CumulativeStateReleased reports that union and then clears it.
 */
using System;
using System.Threading;
using NORRARO.Vridge.SharedUtils.Diagnostic.Exceptionless;
using NORRARO.Vridge.SharedUtils.Settings;
using SharpDX.XInput;

namespace NORRARO.Vridge.SharedUtils {
  public class XinputHelper {
    public const int UpdateRateMs = 20;

    public event VridgeSettings.EmptyEventHandler RecenterPressed;
    public event EventHandler<GamepadButtonFlags> CumulativeStateReleased;

    private readonly Controller controller;
    private GamepadButtonFlags previousButtonState = GamepadButtonFlags.None;
    private GamepadButtonFlags cumulativeButtonState = GamepadButtonFlags.None;

    public XinputHelper() {
      controller = new Controller(UserIndex.One);

      var backgroundThread = new Thread(CheckController) {
        IsBackground = true
      };
      // The thread is a background thread, so it does not keep the process alive.
      backgroundThread.SetApartmentState(ApartmentState.STA); // not sure if needed
      backgroundThread.Start();
    }

    public static bool CheckCompatibility() {
      var testController = new Controller(UserIndex.One);
      return testController.IsConnected != null;
    }

    private void CheckController() {
      try {
      while (true) {
        Thread.Sleep(UpdateRateMs);
        // Read on every poll, so hotkey changes take effect without a restart.
        var recenterCombo = VridgeSettings.Current.Hotkeys[Settings.Enums.VridgeHotkeys.Recenter].GamepadCombo;
        if (!controller.IsConnected) {
          // A disconnected controller waits an extra 100 ms per loop.
          Thread.Sleep(100);
          continue;
        }

        var state = controller.GetState();
        var currentButtonState = state.Gamepad.Buttons;

        // recenter hotkey
        if (recenterCombo != GamepadButtonFlags.None && previousButtonState == recenterCombo && previousButtonState != currentButtonState) {
          RecenterPressed?.Invoke();
        }

        // other buttons
        if (currentButtonState != GamepadButtonFlags.None) {
          // ORs in the previous poll's state, so holding A and then adding B builds A|B over
          // several polls.
          cumulativeButtonState |= previousButtonState;
        } else if (previousButtonState != GamepadButtonFlags.None) {
          CumulativeStateReleased?.Invoke(this, cumulativeButtonState);
          cumulativeButtonState = GamepadButtonFlags.None;
        }


        previousButtonState = currentButtonState;
      }
      } catch (Exception e) {
        // Any exception ends the polling loop for good after it is reported.
        DiagnosticHelper.HandleException(new Exception("XInput helper crashed", e), ProblemSeverity.Warning);
      }
    }
  }
}
