/*
 * Backs the gamepad integration settings screen, reading and writing the gamepad section of the
 * global VridgeSettings directly through its properties. Toggling the integration switches the
 * default SteamVR gamepad driver off or on and stores the enabled flag. Every property edit
 * schedules a save through UpdateLiveSettingsWithDebounce, which only acts after StartIntegration.
 * Binding a button runs UpdateBinding on a worker task that polls the first gamepad every 50 ms,
 * gives the first pressed button to the chosen action and clears it from any other action. A
 * snapshot copy, taken at construction and after each save, lets CancelSettings revert to the last
 * saved state.
 */
using DrWPF.Windows.Data;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using SharpDX.XInput;
using System;
using System.Threading;
using System.Threading.Tasks;
using NORRARO.Vridge.Controllers.Xbox;
using NORRARO.Vridge.Launcher.Global;
using NORRARO.Vridge.Launcher.Utilities;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Helpers;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;
using static NORRARO.Vridge.Launcher.Utilities.Extensions;
using static NORRARO.Vridge.SharedUtils.Settings.Helpers.SteamvrHelper;

namespace NORRARO.Vridge.Launcher.ViewModels.Integrations
{
    public class XboxControllerConfigViewModel : IntegrationConfigViewModel
    {
        /// <summary>
        /// Copy of the gamepad settings as of the last save; CancelSettings puts it back into
        /// VridgeSettings.
        /// </summary>
        private XboxSettings settingsSnapshot;

        /// <summary>
        /// Gate for UpdateLiveSettingsWithDebounce: false until StartIntegration and again after
        /// StopIntegration, so edits outside that window change the in-memory settings without
        /// saving them.
        /// </summary>
        public bool ShouldUpdateLive;

        private int deadband = 2500;

        /// <summary>
        /// Per-action flag that is true while BindButton waits for a gamepad press for that action;
        /// StopKeyBinding sets it back to false.
        /// </summary>
        public ObservableDictionary<Model2DOFActionTypes, bool> IsBindingKey { get; set; }
        /// <summary>
        /// Observable mirror of the stored button bindings, one entry per Model2DOFActionTypes
        /// value; UpdateBinding writes both this and the settings dictionary so they stay equal.
        /// </summary>
        public ObservableDictionary<Model2DOFActionTypes, VisualXboxActionBinding> ButtonBindings { get; set; }
        public RelayCommand<Model2DOFActionTypes> BindButtonCommand { get; set; }
        public RelayCommand ResetToDefaultCommand { get; set; }

        /// <summary>
        /// The action that the running or most recent binding task assigns to;
        /// CancelButtonBindingTaskIfActive also stops this action.
        /// </summary>
        private Model2DOFActionTypes currentBindingAction;
        private XboxController XboxController;
        /// <summary>
        /// XInput controller for UserIndex.One, so binding only polls the first gamepad.
        /// </summary>
        private Controller controller;
        /// <summary>
        /// Last polled gamepad state; IsButtonPressed reads it, so UpdateBinding must refresh it
        /// before testing buttons.
        /// </summary>
        private Gamepad gamepad;
        /// <summary>
        /// Source for the current binding task; null until the first BindButton call and replaced
        /// on each later one.
        /// </summary>
        private CancellationTokenSource tokenSource;

        public XboxControllerConfigViewModel()
        {
            Name = "IntegrationNameXboxController";
            Description = "IntegrationDescriptionXboxController";
            InstructionsLink = "https://go.vendor.example/xbox-controller-instructions";
            // This is set before the ActiveChanged handler below is attached, so loading the
            // stored state does not run that handler or touch the SteamVR driver.
            IsActive = VridgeSettings.Current.GamepadControllerSettings.IsEnabled;

            // Must stay false while the bindings are built below, because each ButtonBinding
            // assignment calls UpdateLiveSettingsWithDebounce, which would otherwise schedule a
            // save.
            ShouldUpdateLive = false;

            XboxController = new XboxController();

            // Taken before any edit, so cancelling straight after opening restores the settings as
            // loaded.
            settingsSnapshot = VridgeSettings.Current.GamepadControllerSettings.GetCopy();

            ActiveChanged += (object sender, bool isActive) =>
            {
                // Without a SteamVR directory the handler returns early, so neither the driver nor
                // the stored IsEnabled flag changes.
                if (FindSteamvrDirectory() == null)
                    return;

                // The default driver is turned off while the integration is active and back on
                // when it is deactivated; a failure only warns, and the flag is still stored and
                // saved.
                if (!SetGamepadDriverEnabled(!isActive))
                {
                    SharedLogger.Warn("Could not disable default gamepad driver for SteamVR when using Xbox integration.");
                    Toastr.ShowMessage(Extensions.Localized("XboxCoultNotDisableDriver"), MessageType.WARNING);
                }

                VridgeSettings.Current.GamepadControllerSettings.IsEnabled = isActive;
                SaveSettings();
            };

            IsBindingKey = new ObservableDictionary<Model2DOFActionTypes, bool>();
            ButtonBindings = new ObservableDictionary<Model2DOFActionTypes, VisualXboxActionBinding>();
            // Both dictionaries get one entry per enum value, and each binding starts from the
            // stored button for that action.
            foreach (Model2DOFActionTypes actionType in Enum.GetValues(typeof(Model2DOFActionTypes)))
            {
                IsBindingKey[actionType] = false;
                ButtonBindings.Add(actionType, new VisualXboxActionBinding(this) { ButtonBinding = VridgeSettings.Current.GamepadControllerSettings.ButtonBindings[actionType] });
            }

            BindButtonCommand = new RelayCommand<Model2DOFActionTypes>(BindButton);
            ResetToDefaultCommand = new RelayCommand(ResetToDefault);

            controller = new Controller(UserIndex.One);
        }

        /// <summary>
        /// Stops any running bind first, then writes the global settings and refreshes the
        /// snapshot, so a later CancelSettings reverts only to this point.
        /// </summary>
        public override void SaveSettings()
        {
            CancelButtonBindingTaskIfActive();

            VridgeSettings.Save();
            settingsSnapshot = VridgeSettings.Current.GamepadControllerSettings.GetCopy();
        }

        /// <summary>
        /// Puts the snapshot object itself back into the settings; SaveSettings then takes a fresh
        /// copy, so later edits to the current settings do not alter the new snapshot.
        /// </summary>
        public override void CancelSettings()
        {
            CancelButtonBindingTaskIfActive();

            VridgeSettings.Current.GamepadControllerSettings = settingsSnapshot;
            SaveSettings();
        }

        /// <summary>
        /// Opens the live-save gate and starts the emulated controllers.
        /// </summary>
        public override void StartIntegration()
        {
            ShouldUpdateLive = true;
            XboxController.StartController();
        }

        public override void StopIntegration()
        {
            ShouldUpdateLive = false;
            XboxController.StopController();
        }

        public override IntegrationConfigViewModel GetNewViewModel()
        {
            return new XboxControllerConfigViewModel();
        }

        /// <summary>
        /// Every property setter and VisualXboxActionBinding call this after a value changes;
        /// nothing happens unless ShouldUpdateLive is true.
        /// </summary>
        public void UpdateLiveSettingsWithDebounce()
        {
            if (!ShouldUpdateLive)
                return;

            // Debounce from Extensions is given the save action and a 250 ms interval, and the
            // delegate it returns is invoked at once with a null argument.
            Extensions.Debounce<object>(_ =>
            {
                SaveSettings();
            }, 250)(null);
        }

        /// <summary>
        /// Acts only when the user answers yes in the confirmation box.
        /// </summary>
        private void ResetToDefault()
        {
            if (CyvovexMessageBox.Show(Extensions.Localized("ButtonDefaultIntegrationSettingsLabel"),
                                       Extensions.Localized("ButtonDefaultIntegrationSettingsQuestion"),
                                       CyvovexMessageBox.Buttons.YesNo))
            {
                // The enabled flag is carried over because the defaults would otherwise overwrite
                // it without the ActiveChanged handler switching the SteamVR driver to match.
                bool previousIsActiveValue = VridgeSettings.Current.GamepadControllerSettings.IsEnabled;
                VridgeSettings.Current.GamepadControllerSettings = XboxSettings.Default;
                VridgeSettings.Current.GamepadControllerSettings.IsEnabled = previousIsActiveValue;
                SaveSettings();
                // The shown bindings and every bound property are updated to the defaults.
                foreach (var binding in ButtonBindings)
                    binding.Value.ButtonBinding = VridgeSettings.Current.GamepadControllerSettings.ButtonBindings[binding.Key];
                RaisePropertyChanged(null);

                // After the save, the dialog holding this screen is closed and a success toast is
                // shown.
                MainWindowViewModel.CloseRootDialogIfExists();
                Toastr.ShowMessage(Extensions.Localized("TextResetToDefaultSuccess"),
                                   MessageType.SUCCESS);
            }
        }

        /// <summary>
        /// Stops any earlier bind, marks this action as waiting, then polls for a press on a
        /// thread-pool task. UpdateBinding is given the token too, so a cancelled bind stops
        /// polling and binds no later press.
        /// </summary>
        private void BindButton(Model2DOFActionTypes action)
        {
            CancelButtonBindingTaskIfActive();
            IsBindingKey[action] = true;
            currentBindingAction = action;

            tokenSource = new CancellationTokenSource();
            CancellationToken cancellationToken = tokenSource.Token;
            Task.Run(() =>
            {
                UpdateBinding(cancellationToken);
            }, cancellationToken);
        }

        /// <summary>
        /// CanBeCanceled is true for any token from a CancellationTokenSource, so once BindButton
        /// has run, this always calls StopKeyBinding for currentBindingAction, clearing its flag
        /// and cancelling the source again.
        /// </summary>
        private void CancelButtonBindingTaskIfActive()
        {
            if (tokenSource != null)
            {
                if (tokenSource.Token.CanBeCanceled)
                    StopKeyBinding(currentBindingAction);
            }
        }

        /// <summary>
        /// Polls every 50 ms until a button is pressed, the controller disconnects or the bind is
        /// cancelled. A disconnected controller shows an error and ends the bind without changing
        /// any binding.
        /// </summary>
        private void UpdateBinding(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                if (!controller.IsConnected)
                {
                    Toastr.ShowMessage(Extensions.Localized("ErrorXboxControllerDisconnected"), MessageType.ERROR);
                    StopKeyBinding(currentBindingAction);
                    break;
                }

                gamepad = controller.GetState().Gamepad;

                // Buttons are tested in ascending flag-value order, so if several are held, the
                // lowest one in that order is bound.
                foreach (GamepadButtonFlags buttonValue in Enum.GetValues(typeof(GamepadButtonFlags)))
                {
                    // None is skipped because HasFlag(None) is true for any state, which would
                    // otherwise bind None when nothing is pressed.
                    if (IsButtonPressed(buttonValue) && buttonValue != GamepadButtonFlags.None)
                    {
                        // A button may belong to only one action: the first action already holding
                        // it, possibly the current one, is reset to None in both dictionaries. For
                        // example, with A bound to action X, binding A to Y leaves X at None and Y
                        // at A. The break ends the enumeration right after the settings dictionary
                        // being enumerated is written.
                        foreach (var binding in VridgeSettings.Current.GamepadControllerSettings.ButtonBindings)
                        {
                            if (binding.Value == buttonValue)
                            {
                                ButtonBindings[binding.Key].ButtonBinding = GamepadButtonFlags.None;
                                VridgeSettings.Current.GamepadControllerSettings.ButtonBindings[binding.Key] = GamepadButtonFlags.None;
                                break;
                            }
                        }

                        // Each ButtonBinding assignment schedules a live save through this view
                        // model, so a completed bind is saved while the integration is running.
                        ButtonBindings[currentBindingAction].ButtonBinding = buttonValue;
                        VridgeSettings.Current.GamepadControllerSettings.ButtonBindings[currentBindingAction] = buttonValue;

                        StopKeyBinding(currentBindingAction);
                        return;
                    }
                }

                Thread.Sleep(50);
            }
        }

        /// <summary>
        /// Shared exit for a finished, failed or replaced bind. tokenSource must be non-null, which
        /// holds because every caller runs after BindButton has created it.
        /// </summary>
        private void StopKeyBinding(Model2DOFActionTypes actionType)
        {
            IsBindingKey[actionType] = false;
            tokenSource.Cancel();
        }

        /// <summary>
        /// HasFlag tests all bits of the given flag against the gamepad state from the last poll.
        /// </summary>
        private bool IsButtonPressed(GamepadButtonFlags button) => gamepad.Buttons.HasFlag(button);

        #region Config options
        // Movement
        public bool IsMovementEnabled
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.IsMovementEnabled; }
            // Unlike the other setters, this one has no equality check, so assigning the same
            // value still raises the change and schedules a save.
            set
            {
                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.IsMovementEnabled = value;
                RaisePropertyChanged("IsMovementEnabled");
                UpdateLiveSettingsWithDebounce();
            }
        }

        // Controllers
        public bool IsRightControllerEnabled
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.IsRightControllerEnabled; }
            set
            {
                // Here and in the setters below, assigning the same value returns early, so
                // bindings that re-set an unchanged value do not trigger a save.
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.IsRightControllerEnabled == value)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.IsRightControllerEnabled = value;
                RaisePropertyChanged("IsRightControllerEnabled");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public bool IsLeftControllerEnabled
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.IsLeftControllerEnabled; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.IsLeftControllerEnabled == value)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.IsLeftControllerEnabled = value;
                RaisePropertyChanged("IsLeftControllerEnabled");
                UpdateLiveSettingsWithDebounce();
            }
        }

        /// <summary>
        /// Movement speed, gravity, jump and crouch values are stored as entered, with no scaling.
        /// </summary>
        public double PlayerMovementSpeed
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MovementSpeed; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MovementSpeed == value)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MovementSpeed = value;
                RaisePropertyChanged("PlayerMovementSpeed");
                UpdateLiveSettingsWithDebounce();
            }
        }

        // Body
        public double Gravity
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.Gravity; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.Gravity == value)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.Gravity = value;
                RaisePropertyChanged("Gravity");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public double JumpVelocity
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.JumpVelocity; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.JumpVelocity == value)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.JumpVelocity = value;
                RaisePropertyChanged("JumpVelocity");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public double CrouchDistance
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.CrouchDistance; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.CrouchDistance == value)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.CrouchDistance = value;
                RaisePropertyChanged("CrouchDistance");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public double CrouchTimeMiliseconds
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.CrouchingTimeMiliseconds; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.CrouchingTimeMiliseconds == value)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.CrouchingTimeMiliseconds = value;
                RaisePropertyChanged("CrouchTimeMiliseconds");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public double ShoulderWidthChangeSpeed
        {
            // Shown at 100 times the stored value, and the setter divides by 100. For example, a
            // stored 0.02 appears as 2, and entering 3 stores 0.03.
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.ShouldersWidthChangeSpeed * 100; }
            set
            {
                // The guard compares against the scaled-down value because the store holds the
                // unscaled number.
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.ShouldersWidthChangeSpeed == value / 100)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.ShouldersWidthChangeSpeed = value / 100;
                RaisePropertyChanged("ShoulderWidthChangeSpeed");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public double MaxShouldersWidth
        {
            // Uses the same times-100 display scaling as ShoulderWidthChangeSpeed, which the
            // width, arm and head-shoulder properties below share.
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MaxShouldersWidth * 100; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MaxShouldersWidth == value / 100)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MaxShouldersWidth = value / 100;
                RaisePropertyChanged("MaxShouldersWidth");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public double MinShouldersWidth
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MinShouldersWidth * 100; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MinShouldersWidth == value / 100)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MinShouldersWidth = value / 100;
                RaisePropertyChanged("MinShouldersWidth");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public double ArmsLengthChangeSpeed
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.ArmsExtensionSpeed * 100; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.ArmsExtensionSpeed == value / 100)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.ArmsExtensionSpeed = value / 100;
                RaisePropertyChanged("ArmsLengthChangeSpeed");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public double MaxArmsLength
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MaxArmsLength * 100; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MaxArmsLength == value / 100)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MaxArmsLength = value / 100;
                RaisePropertyChanged("MaxArmsLength");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public double MinArmsLength
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MinArmsLength * 100; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MinArmsLength == value / 100)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MinArmsLength = value / 100;
                RaisePropertyChanged("MinArmsLength");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public double ShoulderHeadDistanceChangeSpeed
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.HeadShoulderDistanceChangeSpeed * 100; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.HeadShoulderDistanceChangeSpeed == value / 100)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.HeadShoulderDistanceChangeSpeed = value / 100;
                RaisePropertyChanged("ShoulderHeadDistanceChangeSpeed");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public double MaxHeadShouldersDistance
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MaxHeadShoulderDistance * 100; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MaxHeadShoulderDistance == value / 100)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MaxHeadShoulderDistance = value / 100;
                RaisePropertyChanged("MaxHeadShouldersDistance");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public double MinHeadShouldersDistance
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MinHeadShoulderDistance * 100; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MinHeadShoulderDistance == value / 100)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.MinHeadShoulderDistance = value / 100;
                RaisePropertyChanged("MinHeadShouldersDistance");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public double ControllersTiltSpeed
        {
            // Tilt speed is passed through unscaled, unlike the body-size values above.
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.ControllersTiltingSpeed; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.ControllersTiltingSpeed == value)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.ControllersTiltingSpeed = value;
                RaisePropertyChanged("ControllersTiltSpeed");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public bool DelayLeftSystemPress
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.DelayLeftSystemPress; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.DelayLeftSystemPress == value)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.DelayLeftSystemPress = value;
                RaisePropertyChanged("DelayLeftSystemPress");
                UpdateLiveSettingsWithDebounce();
            }
        }

        public bool DelayRightSystemPress
        {
            get { return VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.DelayRightSystemPress; }
            set
            {
                if (VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.DelayRightSystemPress == value)
                    return;

                VridgeSettings.Current.GamepadControllerSettings.Model2DOFSettings.DelayRightSystemPress = value;
                RaisePropertyChanged("DelayRightSystemPress");
                UpdateLiveSettingsWithDebounce();
            }
        }
        #endregion
    }
}
