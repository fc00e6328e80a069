/*
 * Backs the mouse-and-keyboard settings page by exposing each setting as a bindable property that
 * reads and writes VridgeSettings.Current directly. Every setter calls
 * UpdateLiveSettingsWithDebounce, which saves to disk only after StartIntegration. Until then,
 * edits stay in memory until SaveSettings, or until CancelSettings restores the snapshot from the
 * last save. BindButton arms a short-lived application hook, and the first press it sees is
 * written to both the settings and the visual ButtonBindings before StopKeyBinding releases the
 * hook. HideCursor opens a full-screen catcher window and a global key hook, and Escape undoes
 * both.
 */
using System;
using GalaSoft.MvvmLight.Command;
using Gma.System.MouseKeyHook;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Media;
using DrWPF.Windows.Data;
using NORRARO.Vridge.Controllers.MouseKeyboard;
using NORRARO.Vridge.Launcher.Global;
using NORRARO.Vridge.Launcher.Utilities;
using NORRARO.Vridge.SharedUtils.Settings;
using SteamvrHelper = NORRARO.Vridge.SharedUtils.Settings.Helpers.SteamvrHelper;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Integrations;
using NORRARO.Vridge.SharedUtils.Settings.Helpers;
using System.Collections.Generic;

namespace NORRARO.Vridge.Launcher.ViewModels.Integrations
{
    /// <summary>
    /// ViewModel for configuring the mouse and keyboard controller integration
    /// </summary>
    public class MouseKeyboardConfigViewModel : IntegrationConfigViewModel
    {
        /// <summary>
        /// Set true by StartIntegration and false by StopIntegration and by the constructor. While
        /// false, UpdateLiveSettingsWithDebounce returns at once, so setter changes live only in
        /// VridgeSettings.Current.
        /// </summary>
        public bool ShouldUpdateLive;

        /// <summary>
        /// The action being rebound. BindButton writes it and both hook handlers and StopKeyBinding
        /// read it, so only one binding can be in progress at a time.
        /// </summary>
        private Model2DOFActionTypes currentBindingAction;
        private MouseKeyboardController MouseKeyboardController;
        /// <summary>
        /// Exists only between BindButton and StopKeyBinding, and is disposed after the first press
        /// it handles.
        /// </summary>
        private IKeyboardMouseEvents KeyBindingHook;
        /// <summary>
        /// Created by HideCursor and disposed by MouseCatcherHook_KeyDown when Escape is pressed.
        /// </summary>
        private IKeyboardMouseEvents mouseCatcherHook;
        /// <summary>
        /// Full-screen window that receives mouse moves while the cursor is hidden; it is closed on
        /// Escape.
        /// </summary>
        private Window mouseCatcherWindow;
        /// <summary>
        /// Copy of the controller settings as of the last save. CancelSettings puts it back, so
        /// every edit made since that save is discarded.
        /// </summary>
        private MouseKeyboardSettings settingsSnapshot;

        // Mouse cursor hiding/releasing
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern int ShowCursor(bool bShow);
        /// <summary>
        /// SetCursorPos takes screen coordinates. ShowCursor adjusts a display counter, so each
        /// hide must be matched by one show for the pointer to reappear.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern bool SetCursorPos(int X, int Y);
        /// <summary>
        /// View state only: it is not stored in the settings and never triggers a save.
        /// </summary>
        private bool isCursorHidden;

        #region Visual Stuff
        /// <summary>
        /// One flag per action, true while that action waits for a press. The constructor fills it
        /// with false for every enum value.
        /// </summary>
        public ObservableDictionary<Model2DOFActionTypes, bool> IsBindingKey { get; set; }
        /// <summary>
        /// Display copies of each action's key and mouse binding. The hook handlers keep them in
        /// step with the settings so the page updates without reloading.
        /// </summary>
        public ObservableDictionary<Model2DOFActionTypes, VisualKeyboardActionBinding> ButtonBindings { get; set; }
        #endregion

        #region Commands
        /// <summary>
        /// Only these four SpecialActionType values are offered for the mouse wheel; the list is
        /// filled in the constructor.
        /// </summary>
        public List<SpecialActionType> MouseWheelActionTypes { get; set; }
        public RelayCommand<Model2DOFActionTypes> BindButtonCommand { get; set; }
        public RelayCommand HideCursorCommand { get; set; }
        public RelayCommand ResetToDefaultCommand { get; set; }

        #endregion

        #region 2DOF properties

        /// <summary>
        /// This setter and the next two call UpdateLiveSettingsWithDebounce even when the value is
        /// unchanged, unlike the later setters that compare first.
        /// </summary>
        public bool IsMovementEnabled {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.IsMovementEnabled;
            set {
                VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.IsMovementEnabled = value;
                RaisePropertyChanged();
                UpdateLiveSettingsWithDebounce();
            }
        }

        public SpecialActionType SelectedMouseWheelActionType {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.ChosenSpecialActionType;
            set {
                VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.ChosenSpecialActionType = value;
                RaisePropertyChanged();
                UpdateLiveSettingsWithDebounce();
            }
        }

        public bool IsCursorHidden {
            get => isCursorHidden;
            set {
                isCursorHidden = value;
                RaisePropertyChanged();
            }
        }

        public bool InvertMouseWheel {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.InvertMouseWheel;
            set {
                VridgeSettings.Current.MouseKeyboardControllerSettings.InvertMouseWheel = value;
                RaisePropertyChanged();
                UpdateLiveSettingsWithDebounce();
            }
        }

        public double PlayerMovementSpeed {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MovementSpeed;
            set {
                // Comparing first means that writing back the same value raises no notification
                // and schedules no save.
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MovementSpeed != value ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MovementSpeed = value;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public bool IsRightControllerEnabled {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.IsRightControllerEnabled;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.IsRightControllerEnabled != value ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.IsRightControllerEnabled = value;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public bool IsLeftControllerEnabled {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.IsLeftControllerEnabled;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.IsLeftControllerEnabled != value ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.IsLeftControllerEnabled = value;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public double Gravity {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.Gravity;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.Gravity != value ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.Gravity = value;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public double JumpVelocity {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.JumpVelocity;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.JumpVelocity != value ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.JumpVelocity = value;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public double CrouchDistance {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.CrouchDistance;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.CrouchDistance != value ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.CrouchDistance = value;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public double CrouchTimeMiliseconds {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.CrouchingTimeMiliseconds;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.CrouchingTimeMiliseconds != value ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.CrouchingTimeMiliseconds = value;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        /// <summary>
        /// Stored as a fraction and shown times 100: a stored 0.05 reads as 5, and entering 5
        /// stores 5 / 100 = 0.05. The comparison uses the divided value so it matches what is
        /// stored. The same scaling applies to the width, arm-length and head-shoulder properties
        /// that follow.
        /// </summary>
        public double ShoulderWidthChangeSpeed {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.ShouldersWidthChangeSpeed * 100;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.ShouldersWidthChangeSpeed != value / 100 ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.ShouldersWidthChangeSpeed = value / 100;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public double MaxShouldersWidth {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MaxShouldersWidth * 100;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MaxShouldersWidth != value / 100 ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MaxShouldersWidth = value / 100;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public double MinShouldersWidth {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MinShouldersWidth * 100;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MinShouldersWidth != value / 100 ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MinShouldersWidth = value / 100;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public double ArmsLengthChangeSpeed {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.ArmsExtensionSpeed * 100;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.ArmsExtensionSpeed != value / 100 ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.ArmsExtensionSpeed = value / 100;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public double MaxArmsLength {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MaxArmsLength * 100;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MaxArmsLength != value / 100 ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MaxArmsLength = value / 100;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public double MinArmsLength {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MinArmsLength * 100;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MinArmsLength != value / 100 ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MinArmsLength = value / 100;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public double ShoulderHeadDistanceChangeSpeed {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.HeadShoulderDistanceChangeSpeed * 100;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.HeadShoulderDistanceChangeSpeed != value / 100 ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.HeadShoulderDistanceChangeSpeed = value / 100;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public double MaxHeadShouldersDistance {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MaxHeadShoulderDistance * 100;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MaxHeadShoulderDistance != value / 100 ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MaxHeadShoulderDistance = value / 100;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public double MinHeadShouldersDistance {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MinHeadShoulderDistance * 100;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MinHeadShoulderDistance != value / 100 ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.MinHeadShoulderDistance = value / 100;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        /// <summary>
        /// Unlike the body-size properties above, tilt speed is passed through unscaled.
        /// </summary>
        public double ControllersTiltSpeed {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.ControllersTiltingSpeed;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.ControllersTiltingSpeed != value ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.ControllersTiltingSpeed = value;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public bool DelayLeftSystemPress {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.DelayLeftSystemPress;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.DelayLeftSystemPress != value ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.DelayLeftSystemPress = value;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        public bool DelayRightSystemPress {
            get => VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.DelayRightSystemPress;
            set {
                if ( VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.DelayRightSystemPress != value ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.Model2DOFSettings.DelayRightSystemPress = value;
                    RaisePropertyChanged();
                    UpdateLiveSettingsWithDebounce();
                }
            }
        }

        #endregion

        /// <summary>
        /// Takes the first snapshot before anything can be edited, so cancelling right after
        /// opening restores the values that were loaded.
        /// </summary>
        public MouseKeyboardConfigViewModel()
        {
            Name = "IntegrationNameMouseKeyboard";
            Description = "IntegrationDescriptionMouseKeyboard";
            InstructionsLink = "https://go.example/mouse-keyboard-instructions";

            IsActive = VridgeSettings.Current.MouseKeyboardControllerSettings.IsEnabled;
            ShouldUpdateLive = false;

            MouseKeyboardController = new MouseKeyboardController();
            settingsSnapshot = VridgeSettings.Current.MouseKeyboardControllerSettings.GetCopy();

            // A toggle is persisted only when the helper finds a directory. When it returns null,
            // the stored enabled flag is left unchanged and nothing is saved.
            ActiveChanged += (sender, isActive) => {
                if ( SteamvrHelper.FindSteamvrDirectory() == null ) {
                    return;
                }
                VridgeSettings.Current.MouseKeyboardControllerSettings.IsEnabled = isActive;
                // Saving here also refreshes the snapshot, so a later cancel will not undo the
                // toggle.
                SaveSettings();
            };

            IsBindingKey = new ObservableDictionary<Model2DOFActionTypes, bool>();
            ButtonBindings = new ObservableDictionary<Model2DOFActionTypes, VisualKeyboardActionBinding>();

            // Both dictionaries are built from every enum value, so each action needs an existing
            // entry in the stored ButtonBindings.
            foreach ( Model2DOFActionTypes actionType in Enum.GetValues(typeof( Model2DOFActionTypes )) ) {
                IsBindingKey[actionType] = false;
                // The visual binding copies the key and mouse values instead of holding the
                // settings object, which is why the hook handlers write to both places.
                ButtonBindings.Add(actionType, new VisualKeyboardActionBinding(this) {
                    KeyBinding = VridgeSettings.Current.MouseKeyboardControllerSettings.ButtonBindings[actionType].KeyBinding,
                    MouseBinding = VridgeSettings.Current.MouseKeyboardControllerSettings.ButtonBindings[actionType].MouseBinding
                });
            }

            MouseWheelActionTypes = new List<SpecialActionType>() { SpecialActionType.ExtendArms, SpecialActionType.HeadShouldersDistance, SpecialActionType.HandsTilt, SpecialActionType.ShoulderWidth };
            // The command takes the action as its parameter, so one command serves every binding
            // button on the page.
            BindButtonCommand = new RelayCommand<Model2DOFActionTypes>(BindButton);
            HideCursorCommand = new RelayCommand(HideCursor);
            ResetToDefaultCommand = new RelayCommand(ResetToDefault);
        }

        #region Methods

        /// <summary>
        /// Writes all settings, then replaces the snapshot with a new GetCopy result so it matches
        /// what was just saved instead of sharing an object with the live settings.
        /// </summary>
        public override void SaveSettings()
        {
            VridgeSettings.Save();
            settingsSnapshot = VridgeSettings.Current.MouseKeyboardControllerSettings.GetCopy();
        }

        public override void CancelSettings()
        {
            // Restores the last saved state and saves it. SaveSettings then takes a fresh copy, so
            // the restored object and the snapshot stop being the same instance.
            VridgeSettings.Current.MouseKeyboardControllerSettings = settingsSnapshot;
            SaveSettings();
        }

        public override void StartIntegration()
        {
            // From now on, each property change is also saved.
            ShouldUpdateLive = true;
            MouseKeyboardController.StartController(Hook.GlobalEvents());
        }

        public override void StopIntegration()
        {
            // Later edits stay in memory until they are saved or cancelled.
            ShouldUpdateLive = false;
            MouseKeyboardController.StopController();
        }

        public override IntegrationConfigViewModel GetNewViewModel()
        {
            return new MouseKeyboardConfigViewModel();
        }

        /// <summary>
        /// Called from every setter. Until StartIntegration it does nothing; after that it passes
        /// SaveSettings through the Debounce helper with a 250 ms interval.
        /// </summary>
        public void UpdateLiveSettingsWithDebounce()
        {
            if ( !ShouldUpdateLive ) {
                return;
            }
            ((Action<object>)(_ => {
                SaveSettings();
            })).Debounce(250)(null);
        }

        private void BindButton(Model2DOFActionTypes action)
        {
            // Marks the action as waiting so the page can show it, and records which action the
            // handlers should write to.
            IsBindingKey[action] = true;
            currentBindingAction = action;

            // AppEvents hooks only this application's input, so presses in other programs are
            // ignored. A new hook is made for each binding and released in StopKeyBinding.
            KeyBindingHook = Hook.AppEvents();

            KeyBindingHook.KeyDown += KeyBindingHook_KeyDown;
            KeyBindingHook.MouseDown += KeyBindingHook_MouseDown;
        }

        private void HideCursor()
        {
            // An alpha of 1 out of 255 keeps the window visually clear. With AllowsTransparency, a
            // fully transparent background would let mouse input pass through, so the small alpha
            // keeps that input on this window.
            mouseCatcherWindow = new Window()
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(1, 255, 255, 255)),
                WindowStartupLocation = WindowStartupLocation.Manual,
                Width = SystemParameters.PrimaryScreenWidth,
                Height = SystemParameters.PrimaryScreenHeight,
                ResizeMode = ResizeMode.NoResize,
                AllowsTransparency = true,
                Title = "Mouse Input Catcher",
                Topmost = true,
                WindowStyle = WindowStyle.None,
                Left = 0,
                Top = 0,
                ShowInTaskbar = false
            };
            double centerX = mouseCatcherWindow.ActualWidth / 2;
            double centerY = mouseCatcherWindow.ActualHeight / 2;
            SetCursorPos((int)centerX, (int)centerY);

            // A global hook rather than an application hook, so Escape is caught even if the
            // catcher window loses focus.
            mouseCatcherHook = Hook.GlobalEvents();
            mouseCatcherHook.KeyDown += MouseCatcherHook_KeyDown;
            mouseCatcherWindow.MouseMove += MouseCatcherWindow_MouseMove;
            // Decrements the display counter once; the Escape handler increments it once to
            // balance this.
            ShowCursor(false);
            IsCursorHidden = true;
            mouseCatcherWindow.Show();
            mouseCatcherWindow.Focus();
        }

        /// <summary>
        /// Pulls the pointer back to the center whenever it drifts more than 300 units horizontally
        /// or 200 vertically. On a 1920 by 1080 window the center is 960, 540: a pointer at 1300,
        /// 600 is 340 away in X and is moved back, while one at 1200, 700 is 240 and 160 away and
        /// stays. The window sits at 0, 0, so its coordinates are used directly as screen
        /// coordinates.
        /// </summary>
        private void MouseCatcherWindow_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Window myWindow = ( sender as Window );
            double centerX = myWindow.ActualWidth / 2;
            double centerY = myWindow.ActualHeight / 2;
            double diffX = Math.Abs(e.GetPosition(myWindow).X - centerX);
            double diffY = Math.Abs(e.GetPosition(myWindow).Y - centerY);
            if ( diffX > 300 || diffY > 200 ) {
                SetCursorPos((int)centerX, (int)centerY);
            }
        }

        /// <summary>
        /// Only Escape ends the capture, and other keys are ignored here. Teardown mirrors
        /// HideCursor: show the cursor, clear the flag, detach both handlers, then dispose the hook
        /// and close the window.
        /// </summary>
        private void MouseCatcherHook_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Escape) {
                ShowCursor(true);
                IsCursorHidden = false;
                mouseCatcherHook.KeyDown -= MouseCatcherHook_KeyDown;
                mouseCatcherWindow.MouseMove -= MouseCatcherWindow_MouseMove;
                mouseCatcherHook.Dispose();
                mouseCatcherWindow.Close();
            }
        }

        private void ResetToDefault() 
        {
            // If the answer is no, nothing changes.
            var result = CyvovexMessageBox.Show("ButtonDefaultIntegrationSettingsLabel".Localized(), "ButtonDefaultIntegrationSettingsQuestion".Localized(), CyvovexMessageBox.Buttons.YesNo);
            if (result) {
                // The enabled flag is carried over so that resetting the values does not switch
                // the integration on or off.
                var isEnabled = VridgeSettings.Current.MouseKeyboardControllerSettings.IsEnabled;
                VridgeSettings.Current.MouseKeyboardControllerSettings = MouseKeyboardSettings.Default;
                VridgeSettings.Current.MouseKeyboardControllerSettings.IsEnabled = isEnabled;
                // Saving also makes the defaults the new snapshot, so a later cancel will not
                // bring the old values back.
                SaveSettings();
                // The shown bindings and every bound property are updated to the defaults, then
                // the open dialog is closed.
                foreach (var binding in ButtonBindings) {
                    binding.Value.KeyBinding = VridgeSettings.Current.MouseKeyboardControllerSettings.ButtonBindings[binding.Key].KeyBinding;
                    binding.Value.MouseBinding = VridgeSettings.Current.MouseKeyboardControllerSettings.ButtonBindings[binding.Key].MouseBinding;
                }
                RaisePropertyChanged(null);
                MainWindowViewModel.CloseRootDialogIfExists();
                Toastr.ShowMessage("TextResetToDefaultSuccess".Localized(), MessageType.SUCCESS);
            }
        }

        /// <summary>
        /// Escape cancels: nothing is written, but the hook is still released. Any other key is
        /// first removed from whichever actions hold it, then given to the current action,
        /// replacing its previous key. For example, if W is bound to one action and is pressed
        /// while binding Jump, the first action becomes None and Jump gets W. Changes go into
        /// VridgeSettings.Current only and reach disk on the next save.
        /// </summary>
        private void KeyBindingHook_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Escape) {

                // Empty the binding if already bound somewhere else
                foreach (KeyValuePair<Model2DOFActionTypes, ActionBindings> actionBinding in VridgeSettings.Current.MouseKeyboardControllerSettings.ButtonBindings) {
                    // Only properties of each value change, never the dictionary itself, so
                    // writing while enumerating it is allowed.
                    if ( actionBinding.Value.KeyBinding == e.KeyCode ) {
                        VridgeSettings.Current.MouseKeyboardControllerSettings.ButtonBindings[actionBinding.Key].KeyBinding = Keys.None;
                        ButtonBindings[actionBinding.Key].KeyBinding = Keys.None;
                    }
                }

                // The visual copy and the stored setting are set together so the page and the
                // settings agree.
                ButtonBindings[currentBindingAction].KeyBinding = e.KeyCode;
                VridgeSettings.Current.MouseKeyboardControllerSettings.ButtonBindings[currentBindingAction].KeyBinding = e.KeyCode;
            }
            StopKeyBinding(currentBindingAction);
        }

        /// <summary>
        /// Same steps as the key handler, but for mouse buttons. Any button completes the binding,
        /// since this path has no cancel check. The action's key binding is left as it was, so an
        /// action can hold both a key and a mouse button.
        /// </summary>
        private void KeyBindingHook_MouseDown(object sender, MouseEventArgs e)
        {
            // Empty the binding if already bound somewhere else
            foreach (KeyValuePair<Model2DOFActionTypes, ActionBindings> actionBinding in VridgeSettings.Current.MouseKeyboardControllerSettings.ButtonBindings) {
                if ( actionBinding.Value.MouseBinding == e.Button ) {
                    VridgeSettings.Current.MouseKeyboardControllerSettings.ButtonBindings[actionBinding.Key].MouseBinding = MouseButtons.None;
                    ButtonBindings[actionBinding.Key].MouseBinding = MouseButtons.None;
                }
            }

            ButtonBindings[currentBindingAction].MouseBinding = e.Button;
            VridgeSettings.Current.MouseKeyboardControllerSettings.ButtonBindings[currentBindingAction].MouseBinding = e.Button;
            StopKeyBinding(currentBindingAction);
        }

        /// <summary>
        /// Every press the hook handles ends here, so each BindButton gets exactly one cleanup.
        /// Handlers are detached before Dispose so no further event reaches them, and the flag is
        /// cleared so the page leaves its waiting state.
        /// </summary>
        private void StopKeyBinding(Model2DOFActionTypes actionType)
        {
            IsBindingKey[actionType] = false;
            KeyBindingHook.KeyDown -= KeyBindingHook_KeyDown;
            KeyBindingHook.MouseDown -= KeyBindingHook_MouseDown;
            KeyBindingHook.Dispose();
        }
        #endregion
    }
}
