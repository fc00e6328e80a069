using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Windows.Forms;
using GalaSoft.MvvmLight.Command;
using Gma.System.MouseKeyHook;
using NORRARO.Vridge.API.Client;
using NORRARO.Vridge.Launcher.Global;
using NORRARO.Vridge.Launcher.Utilities;
using NORRARO.Vridge.Launcher.Views.Windows;
using NORRARO.Vridge.SharedUtils.Settings;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Helpers;
using NORRARO.Vridge.SharedUtils.Settings.Partials.Gamewarp;
using WindowsInput.Native;

namespace NORRARO.Vridge.Launcher.ViewModels.Integrations
{
    /// <summary>
    /// Every bindable property reads and writes VridgeSettings.Current.GamewarpSettings (or
    /// VridgeSettings.Current itself for the input permission) instead of a local field. Replacing
    /// that settings object therefore changes what every getter returns, but the view only sees it
    /// after a PropertyChanged for that property or for all properties.
    /// </summary>
    public class GameWarpConfigViewModel : IntegrationConfigViewModel
    {
        public RelayCommand SaveProfileCommand { get; set; }
        public RelayCommand LoadProfileCommand { get; set; }

        /// <summary>
        /// Starts with live updates off, so edits made before StartIntegration stay in memory until
        /// SaveSettings is called.
        /// </summary>
        public GameWarpConfigViewModel()
        {
            Name = "IntegrationNameGameWarp";
            Description = "IntegrationDescriptionGameWarp";
            InstructionsLink = "https://docs.example/gamewarp-info";
            ShouldUpdateLive = false;
            // Cancel point for this view model, taken from the settings as they are at
            // construction; every SaveSettings call replaces it, including the saves that live
            // updates make.
            settingsSnapshot = VridgeSettings.Current.GamewarpSettings.GetCopy();
            IsBindingKey = new DrWPF.Windows.Data.ObservableDictionary<GameWarpControllersActionType, bool>();
            // Seeds a false entry for every enum value, so view bindings that index IsBindingKey
            // by action find a key from the start. BindButton and StopKeyBinding later flip single
            // entries, and the observable dictionary notifies the view of each change.
            foreach (GameWarpControllersActionType action in Enum.GetValues(typeof(GameWarpControllersActionType)))
            {
                IsBindingKey[action] = false;
            }
            // Commands are created once here; BindButtonCommand receives the action to bind as its
            // command parameter.
            BindButtonCommand = new RelayCommand<GameWarpControllersActionType>(BindButton);
            ResetToDefaultCommand = new RelayCommand(ResetToDefault);
            SaveProfileCommand = new RelayCommand(SaveProfile);
            LoadProfileCommand = new RelayCommand(LoadProfile);
        }

        /// <summary>
        /// Gate for UpdateLiveSettingsWithDebounce, true between StartIntegration and
        /// StopIntegration. It is a public field, not a property, so changing it raises no change
        /// notification.
        /// </summary>
        public bool ShouldUpdateLive;
        /// <summary>
        /// Action that the next captured key or mouse press is written to; BindButton sets it and
        /// both hook handlers read it.
        /// </summary>
        private GameWarpControllersActionType currentBindingAction;
        /// <summary>
        /// Hook created per binding session by BindButton and disposed by StopKeyBinding; it is
        /// null until the first BindButton call.
        /// </summary>
        private IKeyboardMouseEvents KeyBindingHook;
        /// <summary>
        /// True for an action only while its binding session is open.
        /// </summary>
        public DrWPF.Windows.Data.ObservableDictionary<GameWarpControllersActionType, bool> IsBindingKey { get; set; }
        public DrWPF.Windows.Data.ObservableDictionary<GameWarpControllersActionType, VisualKeyboardActionBinding> ButtonBindings { get; set; }
        public RelayCommand<GameWarpControllersActionType> BindButtonCommand { get; set; }
        public RelayCommand ResetToDefaultCommand { get; set; }

        /// <summary>
        /// Every AspectRatio enum value, in declaration order, for the aspect-ratio choice list.
        /// </summary>
        public List<AspectRatio> AvailableAspectRatios { get; private set; } = Enum.GetValues(typeof(AspectRatio)).Cast<AspectRatio>().ToList();
        /// <summary>
        /// Reads and writes the same WarpAspectRatio setting as the WarpAspectRatio property
        /// further down; each setter raises PropertyChanged only for its own name.
        /// </summary>
        public AspectRatio SelectedAspectRatio
        {
            get => VridgeSettings.Current.GamewarpSettings.WarpAspectRatio;
            set
            {
                VridgeSettings.Current.GamewarpSettings.WarpAspectRatio = value;
                base.RaisePropertyChanged(nameof(SelectedAspectRatio));
                // Every setter follows the same order: write the setting, notify the view, then
                // save when live. The save comes after the write so that it persists the new
                // value.
                UpdateLiveSettingsWithDebounce();
            }
        }

        /// <summary>
        /// One enum list serves both thumb-role pickers; the left and right roles are stored
        /// separately, in each controller mapping.
        /// </summary>
        public List<GamewarpControllerMapping.EThumbRole> AvailableThumbRoles { get; private set; } = Enum.GetValues(typeof(GamewarpControllerMapping.EThumbRole))
            .Cast<GamewarpControllerMapping.EThumbRole>()
            .ToList();

        public GamewarpControllerMapping.EThumbRole SelectedLeftThumbRole
        {
            get => VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.ThumbRole;
            set
            {
                VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.ThumbRole = value;
                base.RaisePropertyChanged(nameof(SelectedLeftThumbRole));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public GamewarpControllerMapping.EThumbRole SelectedRightThumbRole
        {
            get => VridgeSettings.Current.GamewarpSettings.RightControllerMapping.ThumbRole;
            set
            {
                VridgeSettings.Current.GamewarpSettings.RightControllerMapping.ThumbRole = value;
                base.RaisePropertyChanged(nameof(SelectedRightThumbRole));
                UpdateLiveSettingsWithDebounce();
            }
        }

        /// <summary>
        /// PointsPerDeg is a Vector2 struct, so one component can't be assigned through the
        /// property. The setter builds a new vector that keeps the other axis. Example: with (10,
        /// 12), setting X to 15 stores (15, 12).
        /// </summary>
        public float PointsPerDegreeX
        {
            get => VridgeSettings.Current.GamewarpSettings.PointsPerDeg.X;
            set
            {
                VridgeSettings.Current.GamewarpSettings.PointsPerDeg = new Vector2(value, VridgeSettings.Current.GamewarpSettings.PointsPerDeg.Y);
                base.RaisePropertyChanged(nameof(PointsPerDegreeX));
                UpdateLiveSettingsWithDebounce();
            }
        }
        /// <summary>
        /// Same as PointsPerDegreeX for the Y axis: (10, 12) with Y set to 4 becomes (10, 4).
        /// </summary>
        public float PointsPerDegreeY
        {
            get => VridgeSettings.Current.GamewarpSettings.PointsPerDeg.Y;
            set
            {
                VridgeSettings.Current.GamewarpSettings.PointsPerDeg = new Vector2(VridgeSettings.Current.GamewarpSettings.PointsPerDeg.X, value);
                base.RaisePropertyChanged(nameof(PointsPerDegreeY));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public bool HoldLeftMouseButton
        {
            get => VridgeSettings.Current.GamewarpSettings.HoldLeftMouseButton;
            set
            {
                VridgeSettings.Current.GamewarpSettings.HoldLeftMouseButton = value;
                base.RaisePropertyChanged(nameof(HoldLeftMouseButton));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public bool HoldRightMouseButton
        {
            get => VridgeSettings.Current.GamewarpSettings.HoldRightMouseButton;
            set
            {
                VridgeSettings.Current.GamewarpSettings.HoldRightMouseButton = value;
                base.RaisePropertyChanged(nameof(HoldRightMouseButton));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public bool RollCorrection
        {
            get => VridgeSettings.Current.GamewarpSettings.RollCorrection;
            set
            {
                VridgeSettings.Current.GamewarpSettings.RollCorrection = value;
                base.RaisePropertyChanged(nameof(RollCorrection));
                UpdateLiveSettingsWithDebounce();
            }
        }

        public AspectRatio WarpAspectRatio
        {
            get => VridgeSettings.Current.GamewarpSettings.WarpAspectRatio;
            set
            {
                VridgeSettings.Current.GamewarpSettings.WarpAspectRatio = value;
                base.RaisePropertyChanged(nameof(WarpAspectRatio));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public float WarpScale
        {
            get => VridgeSettings.Current.GamewarpSettings.WarpScale;
            set
            {
                VridgeSettings.Current.GamewarpSettings.WarpScale = value;
                base.RaisePropertyChanged(nameof(WarpScale));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public bool Reprojection
        {
            get => VridgeSettings.Current.GamewarpSettings.Reprojection;
            set
            {
                VridgeSettings.Current.GamewarpSettings.Reprojection = value;
                base.RaisePropertyChanged(nameof(Reprojection));
                UpdateLiveSettingsWithDebounce();
            }
        }
        /// <summary>
        /// Two-state view over ContentType that is true only when it is SideBySide. Setting false
        /// always writes Normal, so any other content type the setting held is replaced by Normal
        /// once the box is unchecked.
        /// </summary>
        public bool ExternalSBS
        {
            get => VridgeSettings.Current.GamewarpSettings.ContentType == ContentType.SideBySide;
            set
            {
                if (value)
                    VridgeSettings.Current.GamewarpSettings.ContentType = ContentType.SideBySide;
                else
                    VridgeSettings.Current.GamewarpSettings.ContentType = ContentType.Normal;
                base.RaisePropertyChanged(nameof(ExternalSBS));
                UpdateLiveSettingsWithDebounce();
            }
        }

        public bool ControllersEnabled
        {
            get => VridgeSettings.Current.GamewarpSettings.ControllersEnabled;
            set
            {
                VridgeSettings.Current.GamewarpSettings.ControllersEnabled = value;
                base.RaisePropertyChanged(nameof(ControllersEnabled));
                UpdateLiveSettingsWithDebounce();
            }
        }

        /// <summary>
        /// The input permission lives on VridgeSettings.Current rather than in GamewarpSettings.
        /// Loading a profile, resetting to defaults and CancelSettings only swap GamewarpSettings,
        /// so they leave this value as it is.
        /// </summary>
        public bool EnableGameWarpInput
        {
            get => VridgeSettings.Current.GamewarpInputSimulationAllowed;
            set
            {
                // Only turning input on asks for confirmation; turning it off is applied at once.
                if (value == true)
                {
                    var dialogResult = new VRidgeDialog(Extensions.Localized("GameWarpInputWarningHeadline"), Extensions.Localized("GameWarpInputWarningCaption"), Extensions.Localized("GameWarpInputWarningText"), CyvovexMessageBox.Buttons.YesNo).ShowDialog();
                    // Anything but true, including a null dialog result, counts as refusal.
                    if (dialogResult != true)
                    {
                        // Stores false and still raises PropertyChanged, so a bound checkbox the
                        // user just ticked flips back to unchecked.
                        VridgeSettings.Current.GamewarpInputSimulationAllowed = false;
                        base.RaisePropertyChanged(nameof(EnableGameWarpInput));
                        UpdateLiveSettingsWithDebounce();
                        return;
                    }
                }
                VridgeSettings.Current.GamewarpInputSimulationAllowed = value;
                base.RaisePropertyChanged(nameof(EnableGameWarpInput));
                UpdateLiveSettingsWithDebounce();
            }
        }

        /// <summary>
        /// Controller button mappings store VirtualKeyCode values. A mouse button is stored as its
        /// LBUTTON, RBUTTON, MBUTTON, XBUTTON1 or XBUTTON2 code, as KeyBindingHook_MouseDown
        /// assigns them.
        /// </summary>
        public VirtualKeyCode LeftThumb
        {
            get => VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.Thumb;
            set
            {
                VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.Thumb = value;
                base.RaisePropertyChanged(nameof(LeftThumb));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode LeftTrigger
        {
            get => VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.Trigger;
            set
            {
                VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.Trigger = value;
                base.RaisePropertyChanged(nameof(LeftTrigger));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode LeftMenu
        {
            get => VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.Menu;
            set
            {
                VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.Menu = value;
                base.RaisePropertyChanged(nameof(LeftMenu));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode LeftSystem
        {
            get => VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.System;
            set
            {
                VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.System = value;
                base.RaisePropertyChanged(nameof(LeftSystem));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode LeftGrip
        {
            get => VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.Grip;
            set
            {
                VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.Grip = value;
                base.RaisePropertyChanged(nameof(LeftGrip));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode LeftDPadLeft
        {
            get => VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.DPadLeft;
            set
            {
                VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.DPadLeft = value;
                base.RaisePropertyChanged(nameof(LeftDPadLeft));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode LeftDPadRight
        {
            get => VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.DPadRight;
            set
            {
                VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.DPadRight = value;
                base.RaisePropertyChanged(nameof(LeftDPadRight));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode LeftDPadUp
        {
            get => VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.DPadUp;
            set
            {
                VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.DPadUp = value;
                base.RaisePropertyChanged(nameof(LeftDPadUp));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode LeftDPadDown
        {
            get => VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.DPadDown;
            set
            {
                VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.DPadDown = value;
                base.RaisePropertyChanged(nameof(LeftDPadDown));
                UpdateLiveSettingsWithDebounce();
            }
        }

        public VirtualKeyCode RightThumb
        {
            get => VridgeSettings.Current.GamewarpSettings.RightControllerMapping.Thumb;
            set
            {
                VridgeSettings.Current.GamewarpSettings.RightControllerMapping.Thumb = value;
                base.RaisePropertyChanged(nameof(RightThumb));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode RightTrigger
        {
            get => VridgeSettings.Current.GamewarpSettings.RightControllerMapping.Trigger;
            set
            {
                VridgeSettings.Current.GamewarpSettings.RightControllerMapping.Trigger = value;
                base.RaisePropertyChanged(nameof(RightTrigger));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode RightMenu
        {
            get => VridgeSettings.Current.GamewarpSettings.RightControllerMapping.Menu;
            set
            {
                VridgeSettings.Current.GamewarpSettings.RightControllerMapping.Menu = value;
                base.RaisePropertyChanged(nameof(RightMenu));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode RightSystem
        {
            get => VridgeSettings.Current.GamewarpSettings.RightControllerMapping.System;
            set
            {
                VridgeSettings.Current.GamewarpSettings.RightControllerMapping.System = value;
                base.RaisePropertyChanged(nameof(RightSystem));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode RightGrip
        {
            get => VridgeSettings.Current.GamewarpSettings.RightControllerMapping.Grip;
            set
            {
                VridgeSettings.Current.GamewarpSettings.RightControllerMapping.Grip = value;
                base.RaisePropertyChanged(nameof(RightGrip));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode RightDPadLeft
        {
            get => VridgeSettings.Current.GamewarpSettings.RightControllerMapping.DPadLeft;
            set
            {
                VridgeSettings.Current.GamewarpSettings.RightControllerMapping.DPadLeft = value;
                base.RaisePropertyChanged(nameof(RightDPadLeft));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode RightDPadRight
        {
            get => VridgeSettings.Current.GamewarpSettings.RightControllerMapping.DPadRight;
            set
            {
                VridgeSettings.Current.GamewarpSettings.RightControllerMapping.DPadRight = value;
                base.RaisePropertyChanged(nameof(RightDPadRight));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode RightDPadUp
        {
            get => VridgeSettings.Current.GamewarpSettings.RightControllerMapping.DPadUp;
            set
            {
                VridgeSettings.Current.GamewarpSettings.RightControllerMapping.DPadUp = value;
                base.RaisePropertyChanged(nameof(RightDPadUp));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public VirtualKeyCode RightDPadDown
        {
            get => VridgeSettings.Current.GamewarpSettings.RightControllerMapping.DPadDown;
            set
            {
                VridgeSettings.Current.GamewarpSettings.RightControllerMapping.DPadDown = value;
                base.RaisePropertyChanged(nameof(RightDPadDown));
                UpdateLiveSettingsWithDebounce();
            }
        }

        public float LeftDPadDeadzone
        {
            get => VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.DPadDeadzone;
            set
            {
                VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.DPadDeadzone = value;
                base.RaisePropertyChanged(nameof(LeftDPadDeadzone));
                UpdateLiveSettingsWithDebounce();
            }
        }

        public float RightDPadDeadzone
        {
            get => VridgeSettings.Current.GamewarpSettings.RightControllerMapping.DPadDeadzone;
            set
            {
                VridgeSettings.Current.GamewarpSettings.RightControllerMapping.DPadDeadzone = value;
                base.RaisePropertyChanged(nameof(RightDPadDeadzone));
                UpdateLiveSettingsWithDebounce();
            }
        }

        public float LeftMousePadDeadzone
        {
            get => VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.MousePadDeadzone;
            set
            {
                VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.MousePadDeadzone = value;
                base.RaisePropertyChanged(nameof(LeftMousePadDeadzone));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public float RightMousePadDeadzone
        {
            get => VridgeSettings.Current.GamewarpSettings.RightControllerMapping.MousePadDeadzone;
            set
            {
                VridgeSettings.Current.GamewarpSettings.RightControllerMapping.MousePadDeadzone = value;
                base.RaisePropertyChanged(nameof(RightMousePadDeadzone));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public float LeftMousePadSensitivity
        {
            get => VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.MousePadSensitivity;
            set
            {
                VridgeSettings.Current.GamewarpSettings.LeftControllerMapping.MousePadSensitivity = value;
                base.RaisePropertyChanged(nameof(LeftMousePadSensitivity));
                UpdateLiveSettingsWithDebounce();
            }
        }
        public float RightMousePadSensitivity
        {
            get => VridgeSettings.Current.GamewarpSettings.RightControllerMapping.MousePadSensitivity;
            set
            {
                VridgeSettings.Current.GamewarpSettings.RightControllerMapping.MousePadSensitivity = value;
                base.RaisePropertyChanged(nameof(RightMousePadSensitivity));
                UpdateLiveSettingsWithDebounce();
            }
        }

        /// <summary>
        /// Hands the live settings object to GameWarpProfileManager. Nothing here saves
        /// VridgeSettings or moves the snapshot, so Cancel still reverts to the last saved state.
        /// </summary>
        public void SaveProfile()
        {
            GameWarpProfileManager.SaveProfile(VridgeSettings.Current.GamewarpSettings);
        }

        /// <summary>
        /// Replaces the whole GamewarpSettings object with the loaded one. A null result leaves the
        /// current settings untouched, and any exception from loading is shown as an error toast
        /// instead of escaping the command.
        /// </summary>
        public void LoadProfile()
        {
            try
            {
                var settings = GameWarpProfileManager.LoadProfile();
                if (settings != null)
                {
                    VridgeSettings.Current.GamewarpSettings = settings;
                    // The object swap bypassed every individual setter, so this call is what saves
                    // the loaded values when live; it runs before the view is notified.
                    UpdateLiveSettingsWithDebounce();
                    RaisePropertyChanged(null); //force all props to update
                }
            }
            catch (Exception e)
            {
                Toastr.ShowMessage(e.Message, MessageType.ERROR);
            }
        }

        /// <summary>
        /// Persists all of VridgeSettings, then moves the cancel point to what was just saved. Live
        /// updates call this too, so while the integration runs each change becomes the new cancel
        /// point.
        /// </summary>
        public override void SaveSettings()
        {
            VridgeSettings.Save();
            this.settingsSnapshot = VridgeSettings.Current.GamewarpSettings.GetCopy();
        }
        /// <summary>
        /// Puts the snapshot back as the live settings and saves it to disk at once, so the
        /// restored values are also what is stored.
        /// </summary>
        public override void CancelSettings()
        {
            VridgeSettings.Current.GamewarpSettings = this.settingsSnapshot;
            this.SaveSettings();
        }
        /// <summary>
        /// Enables a save on every later property change; edits made before this call are not saved
        /// by it.
        /// </summary>
        public override void StartIntegration()
        {
            this.ShouldUpdateLive = true;
        }
        /// <summary>
        /// After this call, property changes stay in memory until SaveSettings or CancelSettings
        /// runs.
        /// </summary>
        public override void StopIntegration()
        {
            this.ShouldUpdateLive = false;
        }
        private GamewarpSettings settingsSnapshot;

        /// <summary>
        /// Returns a fresh instance whose snapshot is taken from the settings as they are now, not
        /// from this instance's cancel point.
        /// </summary>
        public override IntegrationConfigViewModel GetNewViewModel()
        {
            return new GameWarpConfigViewModel();
        }

        /// <summary>
        /// Does nothing unless ShouldUpdateLive is set. Otherwise it hands SaveSettings to
        /// Extensions.Debounce with a value of 250 and invokes the returned delegate at once, with
        /// a null argument that the callback ignores.
        /// </summary>
        public void UpdateLiveSettingsWithDebounce()
        {
            if (!this.ShouldUpdateLive)
            {
                return;
            }

            //Debounce
            Extensions.Debounce<object>(_ =>
            {
                this.SaveSettings();
            }, 250)(null);
        }

        /// <summary>
        /// Opens a binding session: it marks the action as waiting, remembers it and subscribes to
        /// key and mouse presses through MouseKeyHook's application-level Hook.AppEvents. The
        /// session ends in StopKeyBinding after the first key or mouse press.
        /// </summary>
        private void BindButton(GameWarpControllersActionType action)
        {
            IsBindingKey[action] = true;
            currentBindingAction = action;
            KeyBindingHook = Hook.AppEvents();
            KeyBindingHook.KeyDown += KeyBindingHook_KeyDown;
            KeyBindingHook.MouseDown += KeyBindingHook_MouseDown;
        }


        /// <summary>
        /// Asks for confirmation first. On Yes it swaps in GamewarpSettings.Default, updates every
        /// bound property and saves immediately, which also makes the defaults the new cancel
        /// point, so Cancel can't bring the old values back afterwards.
        /// </summary>
        private void ResetToDefault()
        {
            if (CyvovexMessageBox.Show(Extensions.Localized("ButtonDefaultIntegrationSettingsLabel"), Extensions.Localized("ButtonDefaultIntegrationSettingsQuestion"), CyvovexMessageBox.Buttons.YesNo))
            {
                VridgeSettings.Current.GamewarpSettings = GamewarpSettings.Default;
                RaisePropertyChanged(null); //force all props to update
                SaveSettings();
                // Runs after the save, so the reset is already stored whether or not there is a
                // dialog to close.
                MainWindowViewModel.CloseRootDialogIfExists();
                Toastr.ShowMessage(Extensions.Localized("TextResetToDefaultSuccess"), MessageType.SUCCESS);
            }
        }

        /// <summary>
        /// Escape cancels: the switch is skipped and the session ends with the mapping unchanged.
        /// Any other key is stored through the matching property setter, so it gets the usual
        /// notification and live save.
        /// </summary>
        private void KeyBindingHook_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Escape)
            {
                switch (currentBindingAction)
                {
                    case GameWarpControllersActionType.LeftThumb:
                        // Windows Forms Keys values use the Windows virtual-key numbering, so the
                        // cast keeps the code. KeyCode has the modifier flags removed: Shift+A
                        // gives Keys.A (65), which is stored as VirtualKeyCode.VK_A.
                        LeftThumb = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.LeftTrigger:
                        LeftTrigger = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.LeftMenu:
                        LeftMenu = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.LeftSystem:
                        LeftSystem = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.LeftGrip:
                        LeftGrip = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.LeftDPadLeft:
                        LeftDPadLeft = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.LeftDPadRight:
                        LeftDPadRight = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.LeftDPadUp:
                        LeftDPadUp = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.LeftDPadDown:
                        LeftDPadDown = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.RightThumb:
                        RightThumb = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.RightTrigger:
                        RightTrigger = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.RightMenu:
                        RightMenu = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.RightSystem:
                        RightSystem = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.RightGrip:
                        RightGrip = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.RightDPadLeft:
                        RightDPadLeft = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.RightDPadRight:
                        RightDPadRight = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.RightDPadUp:
                        RightDPadUp = (VirtualKeyCode)e.KeyCode;
                        break;
                    case GameWarpControllersActionType.RightDPadDown:
                        RightDPadDown = (VirtualKeyCode)e.KeyCode;
                        break;
                }
            }
            // Runs for every key, including Escape and keys pressed for an action with no case, so
            // the hook is always released after one press.
            StopKeyBinding(currentBindingAction);
        }

        /// <summary>
        /// Maps the five Windows Forms mouse buttons to their virtual-key codes. Any other button
        /// value ends the session without changing a mapping.
        /// </summary>
        private void KeyBindingHook_MouseDown(object sender, MouseEventArgs e)
        {
            VirtualKeyCode keycode;
            switch (e.Button)
            {
                case MouseButtons.Left:
                    keycode = VirtualKeyCode.LBUTTON;
                    break;
                case MouseButtons.Right:
                    keycode = VirtualKeyCode.RBUTTON;
                    break;
                case MouseButtons.Middle:
                    keycode = VirtualKeyCode.MBUTTON;
                    break;
                case MouseButtons.XButton1:
                    keycode = VirtualKeyCode.XBUTTON1;
                    break;
                case MouseButtons.XButton2:
                    keycode = VirtualKeyCode.XBUTTON2;
                    break;
                default:
                    StopKeyBinding(currentBindingAction);
                    return;
            }
            // Same action-to-property dispatch as the key handler, so both kinds of input are
            // stored through the same setters.
            switch (currentBindingAction)
            {
                case GameWarpControllersActionType.LeftThumb:
                    LeftThumb = keycode;
                    break;
                case GameWarpControllersActionType.LeftTrigger:
                    LeftTrigger = keycode;
                    break;
                case GameWarpControllersActionType.LeftMenu:
                    LeftMenu = keycode;
                    break;
                case GameWarpControllersActionType.LeftSystem:
                    LeftSystem = keycode;
                    break;
                case GameWarpControllersActionType.LeftGrip:
                    LeftGrip = keycode;
                    break;
                case GameWarpControllersActionType.LeftDPadLeft:
                    LeftDPadLeft = keycode;
                    break;
                case GameWarpControllersActionType.LeftDPadRight:
                    LeftDPadRight = keycode;
                    break;
                case GameWarpControllersActionType.LeftDPadUp:
                    LeftDPadUp = keycode;
                    break;
                case GameWarpControllersActionType.LeftDPadDown:
                    LeftDPadDown = keycode;
                    break;
                case GameWarpControllersActionType.RightThumb:
                    RightThumb = keycode;
                    break;
                case GameWarpControllersActionType.RightTrigger:
                    RightTrigger = keycode;
                    break;
                case GameWarpControllersActionType.RightMenu:
                    RightMenu = keycode;
                    break;
                case GameWarpControllersActionType.RightSystem:
                    RightSystem = keycode;
                    break;
                case GameWarpControllersActionType.RightGrip:
                    RightGrip = keycode;
                    break;
                case GameWarpControllersActionType.RightDPadLeft:
                    RightDPadLeft = keycode;
                    break;
                case GameWarpControllersActionType.RightDPadRight:
                    RightDPadRight = keycode;
                    break;
                case GameWarpControllersActionType.RightDPadUp:
                    RightDPadUp = keycode;
                    break;
                case GameWarpControllersActionType.RightDPadDown:
                    RightDPadDown = keycode;
                    break;
            }
            StopKeyBinding(currentBindingAction);
        }

        /// <summary>
        /// Clears the waiting flag, unsubscribes both handlers and disposes the hook; it is called
        /// once per session, from whichever handler fires first. Both handlers pass
        /// currentBindingAction, so the flag cleared is the one BindButton set.
        /// </summary>
        private void StopKeyBinding(GameWarpControllersActionType actionType)
        {
            IsBindingKey[actionType] = false;
            KeyBindingHook.KeyDown -= KeyBindingHook_KeyDown;
            KeyBindingHook.MouseDown -= KeyBindingHook_MouseDown;
            KeyBindingHook.Dispose();
        }
    }
}
