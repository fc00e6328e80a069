/*
 * Turns the polled gamepad into commands on a 2DOF player model connected to the API.
 * StartController runs on a pool thread: first InitController, which connects with retries, then
 * Update, a loop that every 20 ms reads input through InputState, applies the bindings in
 * HandleInput and advances the model by the elapsed milliseconds. StopController only clears
 * IsRunning; the loop notices at its next check, leaves, and disconnects the model. Bindings are
 * read from the current settings each time they are used, so edits take effect on the next tick.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using NORRARO.Vridge.API.Client.Messages.BasicTypes;
using NORRARO.Vridge.Controllers.Model2DOF;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;
using XboxLogger = NORRARO.Vridge.Controllers.Xbox.Logger;

namespace NORRARO.Vridge.Controllers.Xbox
{
    public class XboxController
    {
        /// <summary>
        /// How long a held SpecialNext or SpecialPrevious button waits before repeating. Both share
        /// one accumulator, so firing either one restarts the wait for the other.
        /// </summary>
        private const long BUTTONS_DEBOUNCE_MILLISECONDS = 500;
        /// <summary>
        /// Minimum left-stick deflection, on InputState's -1..1 scale, before a stick move is
        /// passed on to the model.
        /// </summary>
        private const double ANALOG_TRIGGER_THRESHOLD = 0.2;
        private const int CONTROLLERS_ID_OFFSET = 4872;

        public bool IsRunning { get; private set; }
        /// <summary>
        /// Live state polled each tick; previousInputState holds the button table from the tick
        /// before, for press-edge checks.
        /// </summary>
        private InputState inputState;
        private InputState previousInputState;

        /// <summary>
        /// Falls back to XboxSettings.Default when no settings are loaded or they lack a gamepad
        /// section, so HandleInput has bindings to read even without saved settings.
        /// </summary>
        public XboxSettings GetCurrentSettings 
        { get => VridgeSettings.Current == null || VridgeSettings.Current.GamepadControllerSettings == null
                ? XboxSettings.Default : VridgeSettings.Current.GamepadControllerSettings;
        }

        private Model2DOF.PlayerModel PlayerModel;

        /// <summary>
        /// Time how long each system button has been held, for when a delayed system press is
        /// configured.
        /// </summary>
        Stopwatch LeftSystemButtonTimer = new Stopwatch();
        Stopwatch RightSystemButtonTimer = new Stopwatch();

        /// <summary>
        /// Last right-stick position captured for each hand's touchpad; it is updated only on ticks
        /// where that hand's touchpad button is held.
        /// </summary>
        float leftTouchpadPositionX;
        float leftTouchpadPositionY;
        float rightTouchpadPositionX;
        float rightTouchpadPositionY;
        /// <summary>
        /// Milliseconds since SpecialNext or SpecialPrevious last fired, grown by each tick's dt in
        /// Update.
        /// </summary>
        private long debounceAccumulator;
        /// <summary>
        /// Consecutive failed connection attempts; reset to zero on success and when giving up.
        /// </summary>
        private int reconnectionAttempts;
        private int maxReconnectionAttempts = 10;

        public XboxController()
        {
            inputState = new InputState();

            PlayerModel = new PlayerModel("Xbox Controller", CONTROLLERS_ID_OFFSET);
        }

        public void StartController()
        {
            if (!IsRunning)
            {
                // IsRunning is set inside the task, so it only becomes true once the pool thread
                // starts. The connect step runs before the loop on the same thread; if it gives up
                // it clears IsRunning, so the loop skips its body and goes straight to
                // disconnecting.
                Task.Run(() => { IsRunning = true; InitController(); Update(); });
            }
            else
            {
                XboxLogger.Info("Controller already running.");
            }
        }

        public void StopController()
        {
            if (IsRunning)
            {
                XboxLogger.Info("Stopping controller.");
                IsRunning = false;

                if (VridgeSettings.Current != null)
                {
                    XboxLogger.Info("Savings controllers position.");
                    // Settings are saved only when some are loaded.
                    VridgeSettings.Save();
                }
                // The update loop lets the API go once its current tick is done.
            }
            else
            {
                XboxLogger.Info("Controller already stopped.");
            }
        }

        /// <summary>
        /// Connects the model and, on failure, calls itself again after a 2.5 s pause. With the
        /// limit of 10, failures raise the count from 0 up to 10, and the failure seen at 10, the
        /// eleventh in a row, stops the controller.
        /// </summary>
        private void InitController()
        {
            try
            {
                XboxLogger.Info("Connecting 2DOF model to API.");
                PlayerModel.Reconnect();
                XboxLogger.Info("Connection success");
                reconnectionAttempts = 0;
            }
            catch (Exception e)
            {
                XboxLogger.Error("Could not connect to API. Error: " + e);
                // The pause comes before the limit check, so even the last failure waits 2.5 s
                // before stopping.
                Thread.Sleep(2500);
                if (reconnectionAttempts >= maxReconnectionAttempts)
                {
                    XboxLogger.Error("Couldn't connect. Attempts limits reached. Aborting.");
                    reconnectionAttempts = 0;
                    // Clearing IsRunning here ends the caller's loop, or the Update about to
                    // start, without running another tick.
                    StopController();
                }
                else
                {
                    XboxLogger.Info("Trying to reconnect... Attempt: " + (reconnectionAttempts + 1));
                    reconnectionAttempts++;
                    InitController();
                }
            }

        }

        /// <summary>
        /// Runs on the start task's thread until IsRunning goes false or an unexpected error
        /// occurs. Each pass measures dt since the previous pass: 0 on the first, then about 20 ms
        /// plus the time the tick's own work took.
        /// </summary>
        private void Update()
        {
            Stopwatch stopWatch = new Stopwatch();
            stopWatch.Start();

            long prevTime = stopWatch.ElapsedMilliseconds;
            while (IsRunning)
            {
                long curTime = stopWatch.ElapsedMilliseconds;
                long dt = curTime - prevTime; // difference in ms
                prevTime = curTime;
                // Grows without limit while no special selection fires; HandleInput resets it.
                debounceAccumulator += dt;
                try
                {
                    HandleInput(this.inputState);
                    // The model is given elapsed milliseconds rather than a tick count.
                    PlayerModel.Update(dt);

                }
                catch (TimeoutException te)
                {
                    // A timeout is treated as a lost API connection: reconnect with the same retry
                    // limit and keep looping. If the retries run out, IsRunning is cleared and the
                    // loop ends after this tick's sleep.
                    XboxLogger.Error("Disconnected: " + te.Message);
                    XboxLogger.Info("Attempting to reconnect to API.");
                    InitController();
                }
                catch (Exception e)
                {
                    // Any other error stops the controller and leaves the loop at once.
                    XboxLogger.Error("Aborting: " + e);
                    StopController();
                    break;

                }
                // Sets the poll rate at roughly 50 ticks per second.
                Thread.Sleep(20);
            }
            try
            {
                // Reached on every way out of the loop (a stop, an abort or a failed connect), so
                // the model is disconnected in each case; a failure here is only logged.
                PlayerModel.Disconnect();

            }
            catch (Exception e)
            {
                XboxLogger.Error("API Disconnection: " + e);
            }
            XboxLogger.Info("Stopped.");

        }

        private void SpecialUp()
        {
            // Adjusts whichever body setting is the current special action. Up increases arm
            // length and shoulder width but decreases hand tilt and head-to-shoulder distance;
            // SpecialDown reverses each one. Any other action type does nothing.
            switch (PlayerModel.CurrentSpecialAction)
            {
                case SpecialActionType.ExtendArms:
                    PlayerModel.IncreaseArmsLength();
                    break;
                case SpecialActionType.HandsTilt:
                    PlayerModel.DecreaseHandTilt();
                    break;
                case SpecialActionType.HeadShouldersDistance:
                    PlayerModel.DecreaseHeadShouldersDistance();
                    break;
                case SpecialActionType.ShoulderWidth:
                    PlayerModel.IncreaseShouldersWidth();
                    break;
            }
        }
        private void SpecialDown()
        {
            switch (PlayerModel.CurrentSpecialAction)
            {
                case SpecialActionType.ExtendArms:
                    PlayerModel.DecreaseArmsLength();
                    break;
                case SpecialActionType.HandsTilt:
                    PlayerModel.IncreaseHandTilt();
                    break;
                case SpecialActionType.HeadShouldersDistance:
                    PlayerModel.IncreaseHeadShouldersDistance();
                    break;
                case SpecialActionType.ShoulderWidth:
                    PlayerModel.DecreaseShouldersWidth();
                    break;
            }
        }

        private void HandleTouchPadPosition(HandType handType)
        {
            // Both hands take the right stick's position; only the fields written differ.
            if (handType == HandType.Left)
            {
                leftTouchpadPositionX = (float)inputState.RightThumbPosition.X;
                leftTouchpadPositionY = (float)inputState.RightThumbPosition.Y;
            }
            else if (handType == HandType.Right)
            {
                rightTouchpadPositionX = (float)inputState.RightThumbPosition.X;
                rightTouchpadPositionY = (float)inputState.RightThumbPosition.Y;
            }
        }

        /// <summary>
        /// Runs once per tick: snapshots the buttons, polls, then checks each binding in turn. Most
        /// bindings act on every tick their button is held, so holding a button repeats its action
        /// about 50 times a second. Only SpecialNext and SpecialPrevious are edge-triggered with a
        /// timed repeat, and the system presses can be delayed.
        /// </summary>
        private void HandleInput(InputState inputState)
        {
            // Taken before polling, so it holds the last tick's buttons, which
            // IsLastCycleActionEqual compares with the fresh ones.
            previousInputState = inputState.GetCopy();
            inputState.Update();

            // A bound button drives at full speed 1 and takes priority over the stick. Otherwise
            // stick deflection beyond 0.2 is passed as the speed: Y = 0.5 gives MoveForward(0.5),
            // and Y = 0.15 gives nothing. Forward and backward are tested separately, so holding
            // both buttons sends both.
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.MoveForward]))
            {
                PlayerModel.MoveForward(1);
            }
            else if (inputState.LeftThumbPosition.Y > ANALOG_TRIGGER_THRESHOLD)
            {
                PlayerModel.MoveForward(Math.Abs(inputState.LeftThumbPosition.Y));
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.MoveBackward]))
            {
                PlayerModel.MoveBackward(1);
            }
            else if (inputState.LeftThumbPosition.Y < -ANALOG_TRIGGER_THRESHOLD)
            {
                PlayerModel.MoveBackward(Math.Abs(inputState.LeftThumbPosition.Y));
            }
            // Strafing reads the left stick's X the same way, with negative values meaning left.
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.StrafeLeft]))
            {
                PlayerModel.StrafeLeft(1);
            }
            else if (inputState.LeftThumbPosition.X < -ANALOG_TRIGGER_THRESHOLD)
            {
                PlayerModel.StrafeLeft(Math.Abs(inputState.LeftThumbPosition.X));
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.StrafeRight]))
            {
                PlayerModel.StrafeRight(1);
            }
            else if (inputState.LeftThumbPosition.X > ANALOG_TRIGGER_THRESHOLD)
            {
                PlayerModel.StrafeRight(Math.Abs(inputState.LeftThumbPosition.X));
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.Crouch]))
            {
                PlayerModel.Crouch();
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.Jump]))
            {
                PlayerModel.Jump();
            }
            // These buttons set the special action directly, on every tick they are held.
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialArmsLength]))
            {
                PlayerModel.SelectActionType(SpecialActionType.ExtendArms);
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialHandsTilt]))
            {
                PlayerModel.SelectActionType(SpecialActionType.HandsTilt);
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialHeadShoulderDistance]))
            {
                PlayerModel.SelectActionType(SpecialActionType.HeadShouldersDistance);
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialShouldersWidth]))
            {
                PlayerModel.SelectActionType(SpecialActionType.ShoulderWidth);
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialNext]))
            {

                // Fires on the tick the button goes down, and while it stays down, again each time
                // the shared accumulator passes 500 ms. For example, held from t = 0 it fires at
                // 0, then on the first tick after 500 ms, and so on.
                if (!IsLastCycleActionEqual(Model2DOFActionTypes.SpecialNext, GetCurrentSettings) ||
                    debounceAccumulator > BUTTONS_DEBOUNCE_MILLISECONDS)
                {
                    PlayerModel.SelectNextSpecialAction();
                    // A 100 ms pulse of the right motor confirms the change.
                    inputState.VibrateMinorRotor(100);
                    debounceAccumulator = 0;
                }
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialPrevious]))
            {

                if (!IsLastCycleActionEqual(Model2DOFActionTypes.SpecialPrevious, GetCurrentSettings) ||
                    debounceAccumulator > BUTTONS_DEBOUNCE_MILLISECONDS)
                {
                    PlayerModel.SelectPreviousSpecialAction();
                    inputState.VibrateMinorRotor(100);
                    debounceAccumulator = 0;
                }

            }

            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialIncrease]))
            {
                SpecialUp();
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialDecrease]))
            {
                SpecialDown();
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerMenuPress]))
            {
                PlayerModel.LeftControllerMenuPress();
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerMenuPress]))
            {
                PlayerModel.RightControllerMenuPress();
            }

            // With the delay setting on, the press is sent only after the button has been held for
            // more than 1000 ms. Reset then stops and zeroes the timer, so the next held tick
            // starts it again and a long hold repeats about once a second. With the delay off, the
            // press is sent on every held tick.
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerSystemPress]))
            {
                if (GetCurrentSettings.Model2DOFSettings.DelayLeftSystemPress)
                {
                    if (!LeftSystemButtonTimer.IsRunning)
                    {
                        LeftSystemButtonTimer.Start();
                    }

                    if (LeftSystemButtonTimer.ElapsedMilliseconds > 1000)
                    {
                        PlayerModel.LeftControllerSystemPress();
                        LeftSystemButtonTimer.Reset();
                    }
                }
                else
                {
                    PlayerModel.LeftControllerSystemPress();
                }
            }
            else
            {
                // Restarting on each released tick keeps the elapsed time near zero, so a new hold
                // is timed from the last tick the button was up.
                LeftSystemButtonTimer.Restart();
            }

            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerSystemPress]))
            {
                if (GetCurrentSettings.Model2DOFSettings.DelayRightSystemPress)
                {
                    if (!RightSystemButtonTimer.IsRunning)
                    {
                        RightSystemButtonTimer.Start();
                    }

                    if (RightSystemButtonTimer.ElapsedMilliseconds > 1000)
                    {
                        PlayerModel.RightControllerSystemPress();
                        RightSystemButtonTimer.Reset();
                    }
                }
                else
                {
                    PlayerModel.RightControllerSystemPress();
                }
            }
            else
            {
                // Same timing as the left system button.
                RightSystemButtonTimer.Restart();
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerGripPress]))
            {
                PlayerModel.LeftControllerGripPress();
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerGripPress]))
            {
                PlayerModel.RightControllerGripPress();
            }

            // While this bound button is held, the trigger and touchpad calls below pass true for
            // touch mode.
            bool isTouchModeEnabled = inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.EnableTouchMode]);

            // Fires for the bound button or for any analog pull. Readings above 0.95 snap to 1:
            // raw 250 gives 0.98 and is sent as 1, while raw 128 is sent as about 0.502.
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerTriggerPress]) || inputState.LeftTrigger > 0)
            {
                if (inputState.LeftTrigger > 0.95)
                {
                    PlayerModel.LeftControllerTriggerPress(isTouchModeEnabled, 1);
                }
                else
                {
                    PlayerModel.LeftControllerTriggerPress(isTouchModeEnabled, inputState.LeftTrigger);
                }
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerTriggerPress]) || inputState.RightTrigger > 0)
            {
                if (inputState.RightTrigger > 0.95)
                {
                    PlayerModel.RightControllerTriggerPress(isTouchModeEnabled, 1);
                }
                else
                {
                    PlayerModel.RightControllerTriggerPress(isTouchModeEnabled, inputState.RightTrigger);
                }
            }

            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerTouchpadPress]))
            {
                // The position is captured from the right stick just before the press is sent.
                HandleTouchPadPosition(HandType.Left);
                PlayerModel.LeftControllerTouchpadPress(isTouchModeEnabled,
                    leftTouchpadPositionX, leftTouchpadPositionY);
            }
            if (inputState.IsButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerTouchpadPress]))
            {
                HandleTouchPadPosition(HandType.Right);
                PlayerModel.RightControllerTouchpadPress(isTouchModeEnabled,
                    rightTouchpadPositionX, rightTouchpadPositionY);
            }

            // Leaves previousInputState holding this tick's buttons; the next HandleInput replaces
            // it before polling.
            previousInputState = inputState.GetCopy();
        }

        /// <summary>
        /// True when the action's bound button has the same pressed state now as in the previous
        /// snapshot. It reads the inputState field, not HandleInput's parameter; both are the same
        /// object when called from Update.
        /// </summary>
        private bool IsLastCycleActionEqual(Model2DOFActionTypes actionType, XboxSettings settings)
        {
            var mappedCurrentState = inputState.IsButtonPressed(settings.ButtonBindings[actionType]);
            var mappedPreviousState = previousInputState.IsButtonPressed(settings.ButtonBindings[actionType]);

            return mappedPreviousState == mappedCurrentState;
        }
    }
}
