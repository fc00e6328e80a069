/*
 * Turns global mouse and keyboard input into actions on a 2DOF player model. Hook events update an
 * InputState and the mouse deltas. A background task started by StartController connects the model
 * to the API, then runs a loop about every 20 ms that reads the bound keys and buttons, calls the
 * matching model methods and advances the model by the elapsed time. StopController clears
 * IsRunning, detaches the hook and saves settings; the loop then finishes its tick and disconnects
 * the model. Connection failures are retried after a delay, up to a fixed number of attempts.
 */
using Gma.System.MouseKeyHook;

using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using NORRARO.Vridge.API.Client.Messages.BasicTypes;
using NORRARO.Vridge.Controllers.Model2DOF;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;
using NORRARO.Vridge.SharedUtils.Settings.Helpers;

using static NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations.MouseKeyboardSettings;

namespace NORRARO.Vridge.Controllers.MouseKeyboard
{
    public class MouseKeyboardController
    {
        // Prevent stroboscopic effect on certain binds
        private const long BUTTONS_DEBOUNCE_MILLISECONDS = 500;
        private const int CONTROLLERS_ID_OFFSET = 3598;

        /// <summary>
        /// Set to true on the worker task rather than in StartController itself, and cleared by
        /// StopController; the update loop checks it before each tick.
        /// </summary>
        public bool IsRunning { get; private set; }

        /// <summary>
        /// Read afresh on each access, so every binding lookup in HandleInput sees the current
        /// settings, falling back to MouseKeyboardSettings.Default when none are loaded.
        /// </summary>
        public MouseKeyboardSettings GetCurrentSettings
        {
            get
            {
                return VridgeSettings.Current != null && VridgeSettings.Current.MouseKeyboardControllerSettings != null
                    ? VridgeSettings.Current.MouseKeyboardControllerSettings
                    : MouseKeyboardSettings.Default;
            }
        }

        /// <summary>
        /// Live state, written by hook handlers on the hook's thread and read by the update loop;
        /// previousInputState is the snapshot taken at the end of the previous HandleInput and is
        /// used only for edge detection in IsLastCycleActionEqual.
        /// </summary>
        InputState inputState;
        InputState previousInputState;

        private Model2DOF.PlayerModel PlayerModel; 

        private IKeyboardMouseEvents inputHook;

        /// <summary>
        /// Cursor position from the last move event and the movement since the event before it; the
        /// hook writes these, and HandleInput reads the deltas and zeroes them each tick.
        /// </summary>
        private int previousMousePosX;
        private int previousMousePosY;
        private int mousePositionDeltaX;
        private int mousePositionDeltaY;

        /// <summary>
        /// Simulated touchpad positions per hand, kept inside the unit circle by
        /// HandleTouchPadPosition and carried between ticks, so each touchpad stays where the mouse
        /// left it.
        /// </summary>
        private float leftTouchpadPositionX;
        private float leftTouchpadPositionY;
        private float rightTouchpadPositionX;
        private float rightTouchpadPositionY;

        /// <summary>
        /// With a limit of 10, InitController tries to connect up to 11 times: the first try plus
        /// 10 retries, each after a 2.5 s pause.
        /// </summary>
        private int maxReconnectionAttempts = 10;
        private int reconnectionAttempts;

        /// <summary>
        /// Measure how long each system button has been held when its delayed-press setting is on.
        /// </summary>
        private Stopwatch LeftSystemButtonTimer = new Stopwatch();
        private Stopwatch RightSystemButtonTimer = new Stopwatch();

        /// <summary>
        /// Milliseconds since SpecialNext or SpecialPrevious last fired; the two share it, so
        /// firing either one resets the wait for both.
        /// </summary>
        private long debounceAccumulator;

        public MouseKeyboardController()
        {
            inputState = new InputState();
            PlayerModel = new Model2DOF.PlayerModel("Keyboard Controller", CONTROLLERS_ID_OFFSET);
        }

        /// <summary>
        /// Subscribes to the hook and starts the worker task, then returns at once; while IsRunning
        /// is true, only the hook reference is stored and a message is logged.
        /// </summary>
        public void StartController(IKeyboardMouseEvents inputHook)
        {
            this.inputHook = inputHook;

            if (!IsRunning)
            {
                Logger.Info("Attaching global input hook.");
                inputState.StartTrackingInput(inputHook);
                // These two subscriptions must come after StartTrackingInput, which is what
                // assigns MainHook.
                inputState.MainHook.MouseWheel += InputHook_MouseWheel;
                inputState.MainHook.MouseMoveExt += MainHook_MouseMoveExt;

                // Connecting and the update loop both block with sleeps, so they run on a
                // thread-pool task rather than on the caller's thread.
                Task.Run(() =>
                {
                    // Prevent spawning another one.
                    IsRunning = true;

                    InitController();
                    Update();
                });
            }
            else
            {
                Logger.Info("Controller already running.");
            }
        }

        /// <summary>
        /// Can be called from the caller's thread or from the worker itself, when InitController
        /// gives up or Update hits an unexpected exception; it does not wait for the loop to end.
        /// </summary>
        public void StopController()
        {
            if (IsRunning)
            {
                Logger.Info("Stopping controller.");

                IsRunning = false;

                Logger.Info("Detaching global input hook.");
                // The wheel and move handlers are removed before StopTrackingInput disposes the
                // hook they are attached to.
                inputState.MainHook.MouseWheel -= InputHook_MouseWheel;
                inputState.MainHook.MouseMoveExt -= MainHook_MouseMoveExt;
                inputState.StopTrackingInput();

                // Saves only when a current settings object exists.
                if (VridgeSettings.Current != null)
                {
                    VridgeSettings.Save();
                }
                // The update loop lets the API go once its current tick is done.
            }
            else
            {
                Logger.Info("Controller already stopped.");
            }
        }

        /// <summary>
        /// Connects the model by calling Reconnect, and calls itself again after each failure.
        /// Traced with the limit of 10: the counter reads 0, 1, ... 10 across successive failures,
        /// and the failure at 10 logs the abort and calls StopController. That clears IsRunning, so
        /// Update's loop does not run again and the model is disconnected. Success resets the
        /// counter for later reconnects.
        /// </summary>
        void InitController()
        {
            try
            {
                Logger.Info("Connecting 2DOF model to API.");
                PlayerModel.Reconnect();
                Logger.Info("Connection success");
                reconnectionAttempts = 0;
            }
            catch (Exception e)
            {
                Logger.Error("Could not connect to API. Error: " + e);
                Thread.Sleep(2500);

                if (reconnectionAttempts >= maxReconnectionAttempts)
                {
                    Logger.Error("Couldn't connect. Attempts limits reached. Aborting.");
                    reconnectionAttempts = 0;
                    StopController();
                    return;
                }

                Logger.Info("Trying to reconnect... Attempt: " + (reconnectionAttempts + 1));
                reconnectionAttempts++;

                InitController();
            }
        }

        /// <summary>
        /// Runs on the worker task until IsRunning turns false or an unexpected exception breaks
        /// out of the loop; each tick reads input, advances the model and sleeps 20 ms, so ticks
        /// are about 20 ms apart plus the time the work takes.
        /// </summary>
        void Update()
        {
            var watch = new Stopwatch();
            watch.Start();

            long milliseconds = watch.ElapsedMilliseconds;

            while (IsRunning)
            {
                // milliseconds tracks the elapsed time already handed out, so each delta is just
                // the time since the previous tick; with ticks read at 0, 21 and 43 ms, the deltas
                // are 0, 21 and 22.
                long deltaMilliseconds = watch.ElapsedMilliseconds - milliseconds;
                milliseconds += deltaMilliseconds;
                debounceAccumulator += deltaMilliseconds;

                try
                {
                    // Input is turned into model calls first; the model's Update then gets the
                    // same elapsed milliseconds that fed the debounce counter.
                    HandleInput(inputState);
                    PlayerModel.Update(deltaMilliseconds);
                }
                catch (TimeoutException e)
                {
                    Logger.Error("Disconnected: " + e.Message);
                    Logger.Info("Attempting to reconnect to API.");

                    InitController();
                }
                catch (Exception e)
                {
                    Logger.Error("Aborting: " + e);
                    StopController();

                    break;
                }

                // 50 fps
                Thread.Sleep(20);
            }

            try
            {
                // Reached on every exit from the loop; a failed disconnect is only logged.
                PlayerModel.Disconnect();
            }
            catch (Exception e)
            {
                Logger.Error("API Disconnection: " + e);
            }

            Logger.Info("Stopped.");
        }

        /// <summary>
        /// Only the sign of Delta matters: one notch or several in one event give a single step,
        /// zero gives none, and InvertMouseWheel swaps the direction.
        /// </summary>
        void InputHook_MouseWheel(object sender, MouseEventArgs e)
        {
            if (e.Delta > 0)
            {
                if (GetCurrentSettings.InvertMouseWheel)
                    WheelDown();
                else
                    WheelUp();
            }
            else if (e.Delta < 0)
            {
                if (GetCurrentSettings.InvertMouseWheel)
                    WheelUp();
                else
                    WheelDown();
            }
        }

        /// <summary>
        /// Adjusts whichever body measure is the current special action; any other action value
        /// does nothing. Up increases arms length and shoulder width but decreases hand tilt and
        /// head-shoulder distance.
        /// </summary>
        private void WheelUp()
        {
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

        /// <summary>
        /// Mirror of WheelUp, with each increase and decrease swapped.
        /// </summary>
        private void WheelDown()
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

        /// <summary>
        /// Moves the chosen hand's touchpad point by the latest mouse delta, at 15 pixels per unit,
        /// and pulls it back onto the unit circle if it leaves. Example: from (0, 0), a delta of
        /// (30, 15) gives (2, -1), length about 2.24, normalized to about (0.894, -0.447). When
        /// isHandling is false, the point stays where it is.
        /// </summary>
        private void HandleTouchPadPosition(bool isHandling, HandType handType)
        {
            if (isHandling)
            {
                if (handType == HandType.Left)
                {
                    leftTouchpadPositionX += mousePositionDeltaX / 15.0f;
                    // Screen Y grows downward, so moving the mouse down lowers the touchpad Y.
                    leftTouchpadPositionY -= mousePositionDeltaY / 15.0f;

                    var vectorPosition = new System.Windows.Media.Media3D.Vector3D(leftTouchpadPositionX, leftTouchpadPositionY, 0);
                    // Points inside the circle are left as they are; only points beyond it are
                    // scaled back to length 1, keeping their direction.
                    if (vectorPosition.Length > 1)
                        vectorPosition.Normalize();

                    leftTouchpadPositionX = (float)vectorPosition.X;
                    leftTouchpadPositionY = (float)vectorPosition.Y;
                }
                else if (handType == HandType.Right)
                {
                    rightTouchpadPositionX += mousePositionDeltaX / 15.0f;
                    rightTouchpadPositionY -= mousePositionDeltaY / 15.0f;

                    var vectorPosition = new System.Windows.Media.Media3D.Vector3D(rightTouchpadPositionX, rightTouchpadPositionY, 0);
                    if (vectorPosition.Length > 1)
                        vectorPosition.Normalize();

                    rightTouchpadPositionX = (float)vectorPosition.X;
                    rightTouchpadPositionY = (float)vectorPosition.Y;
                }
            }
        }

        private float Clamp(float number, float min, float max)
        {
            return number > max ? max : number < min ? min : number;
        }

        /// <summary>
        /// Each move event replaces the deltas with the movement since the previous event rather
        /// than adding to them. Jumps of more than 100 pixels on either axis are dropped. The first
        /// event after start compares with (0, 0), so a cursor at (500, 300) gives deltas of 500
        /// and 300, which are zeroed.
        /// </summary>
        void MainHook_MouseMoveExt(object sender, Gma.System.MouseKeyHook.MouseEventExtArgs e)
        {
            mousePositionDeltaX = e.X - previousMousePosX;
            mousePositionDeltaY = e.Y - previousMousePosY;

            previousMousePosX = e.X;
            previousMousePosY = e.Y;

            if (Math.Abs(mousePositionDeltaX) > 100 || Math.Abs(mousePositionDeltaY) > 100)
            {
                mousePositionDeltaX = 0;
                mousePositionDeltaY = 0;
            }
        }

        /// <summary>
        /// Checks each bound action as key OR mouse button and calls the model once per tick while
        /// it is held, so most actions repeat about 50 times a second. The exceptions are
        /// special-action cycling, which is debounced, the system buttons, which can be delayed,
        /// and the touchpad, whose position follows the mouse.
        /// </summary>
        void HandleInput(InputState inputState)
        {
            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.MoveForward].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.MoveForward].MouseBinding))
            {
                PlayerModel.MoveForward(1);
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.MoveBackward].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.MoveBackward].MouseBinding))
            {
                PlayerModel.MoveBackward(1);
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.StrafeLeft].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.StrafeLeft].MouseBinding))
            {
                PlayerModel.StrafeLeft(1);
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.StrafeRight].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.StrafeRight].MouseBinding))
            {
                PlayerModel.StrafeRight(1);
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.Crouch].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.Crouch].MouseBinding))
            {
                PlayerModel.Crouch();
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.Jump].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.Jump].MouseBinding))
            {
                PlayerModel.Jump();
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialArmsLength].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialArmsLength].MouseBinding))
            {
                PlayerModel.SelectActionType(SpecialActionType.ExtendArms);
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialHandsTilt].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialHandsTilt].MouseBinding))
            {
                PlayerModel.SelectActionType(SpecialActionType.HandsTilt);
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialHeadShoulderDistance].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialHeadShoulderDistance].MouseBinding))
            {
                PlayerModel.SelectActionType(SpecialActionType.HeadShouldersDistance);
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialShouldersWidth].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialShouldersWidth].MouseBinding))
            {
                PlayerModel.SelectActionType(SpecialActionType.ShoulderWidth);
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialNext].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialNext].MouseBinding))
            {
                // Fires at once when the binding's state has changed since the last tick; while it
                // stays held, it fires again only after more than 500 ms have built up, so holding
                // steps roughly twice a second instead of every tick.
                if (!IsLastCycleActionEqual(Model2DOFActionTypes.SpecialNext, GetCurrentSettings) ||
                    debounceAccumulator > BUTTONS_DEBOUNCE_MILLISECONDS)
                {
                    PlayerModel.SelectNextSpecialAction();
                    debounceAccumulator = 0;
                }
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialPrevious].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialPrevious].MouseBinding))
            {
                if (!IsLastCycleActionEqual(Model2DOFActionTypes.SpecialPrevious, GetCurrentSettings) ||
                    debounceAccumulator > BUTTONS_DEBOUNCE_MILLISECONDS)
                {
                    PlayerModel.SelectPreviousSpecialAction();
                    debounceAccumulator = 0;
                }
            }

            // While held, these adjust the current special action every tick with no debounce,
            // like one wheel notch per tick.
            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialIncrease].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialIncrease].MouseBinding))
            {
                WheelUp();
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialDecrease].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.SpecialDecrease].MouseBinding))
            {
                WheelDown();
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerMenuPress].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerMenuPress].MouseBinding))
            {
                PlayerModel.LeftControllerMenuPress();
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerMenuPress].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerMenuPress].MouseBinding))
            {
                PlayerModel.RightControllerMenuPress();
            }

            // With the delay on, the press goes out only once the timer passes 1000 ms; the timer
            // is then reset and started again on the next tick, so a long hold repeats the press
            // about once a second. Without the delay, the press is sent every tick.
            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerSystemPress].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerSystemPress].MouseBinding))
            {
                if (GetCurrentSettings.Model2DOFSettings.DelayLeftSystemPress)
                {
                    if (!LeftSystemButtonTimer.IsRunning)
                        LeftSystemButtonTimer.Start();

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
                // Any tick without the binding restarts the timer from zero, so only an unbroken
                // hold reaches 1000 ms.
                LeftSystemButtonTimer.Restart();
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerSystemPress].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerSystemPress].MouseBinding))
            {
                if (GetCurrentSettings.Model2DOFSettings.DelayRightSystemPress)
                {
                    if (!RightSystemButtonTimer.IsRunning)
                        RightSystemButtonTimer.Start();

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
                RightSystemButtonTimer.Restart();
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerGripPress].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerGripPress].MouseBinding))
            {
                PlayerModel.LeftControllerGripPress();
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerGripPress].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerGripPress].MouseBinding))
            {
                PlayerModel.RightControllerGripPress();
            }

            // Holding the touch mode binding moves both touchpads with the mouse, and the flag is
            // passed to the trigger and touchpad calls below.
            var isTouchModeEnabled = inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.EnableTouchMode].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.EnableTouchMode].MouseBinding);

            var leftTouchpadPress = inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerTouchpadPress].KeyBinding) ||
                      inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerTouchpadPress].MouseBinding);

            var rightTouchpadPress = inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerTouchpadPress].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerTouchpadPress].MouseBinding);

            HandleTouchPadPosition(isTouchModeEnabled || leftTouchpadPress, HandType.Left);
            HandleTouchPadPosition(isTouchModeEnabled || rightTouchpadPress, HandType.Right);

            // Each delta is used once: clearing them here stops the same movement from being
            // applied again on ticks with no new mouse events.
            mousePositionDeltaX = 0;
            mousePositionDeltaY = 0;

            // Triggers are sent with a fixed value of 1 while held.
            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerTriggerPress].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerTriggerPress].MouseBinding))
            {
                PlayerModel.LeftControllerTriggerPress(isTouchModeEnabled, 1);
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerTriggerPress].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerTriggerPress].MouseBinding))
            {
                PlayerModel.RightControllerTriggerPress(isTouchModeEnabled, 1);
            }

            // The touchpad press sends the position built up by HandleTouchPadPosition earlier in
            // this tick.
            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerTouchpadPress].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.LeftControllerTouchpadPress].MouseBinding))
            {
                PlayerModel.LeftControllerTouchpadPress(isTouchModeEnabled, leftTouchpadPositionX, leftTouchpadPositionY);
            }

            if (inputState.IsKeyPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerTouchpadPress].KeyBinding) ||
                inputState.IsMouseButtonPressed(GetCurrentSettings.ButtonBindings[Model2DOFActionTypes.RightControllerTouchpadPress].MouseBinding))
            {
                PlayerModel.RightControllerTouchpadPress(isTouchModeEnabled, rightTouchpadPositionX, rightTouchpadPositionY);
            }

            // Snapshot taken last, after all actions, for the next tick's IsLastCycleActionEqual.
            previousInputState = inputState.GetCopy();
        }

        /// <summary>
        /// Returns true when both the mouse binding and the key binding of the action are in the
        /// same state as in the previous snapshot; any change on either, press or release, returns
        /// false.
        /// </summary>
        private bool IsLastCycleActionEqual(Model2DOFActionTypes actionType, MouseKeyboardSettings settings)
        {
            if (previousInputState.IsMouseButtonPressed(settings.ButtonBindings[actionType].MouseBinding) !=
                inputState.IsMouseButtonPressed(settings.ButtonBindings[actionType].MouseBinding))
            {
                return false;
            }

            if (previousInputState.IsKeyPressed(settings.ButtonBindings[actionType].KeyBinding) !=
                inputState.IsKeyPressed(settings.ButtonBindings[actionType].KeyBinding))
            {
                return false;
            }

            return true;
        }
    }
}
