/*
 * Backs a settings dialog by editing private staged copies of the stream settings and the launcher
 * config, and copies them back to the shared objects and saves them only when the dialog closes
 * with a true result. Plain properties change only the staged copies. The Live variants also push
 * the value into the shared current settings and schedule a delayed save, so a running stream
 * picks it up. Picking a preset sets a resolution and then a quality, and quality derives
 * frame-rate mode, render scale and bitrate from resolution, frame rate and codec. LoadEverything
 * must run in its fixed order before any getter runs, because most of them dereference the staged
 * copies.
 */
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using MaterialDesignThemes.Wpf;
using SharpDX.XInput;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using NORRARO.Vridge.Launcher;
using NORRARO.Vridge.Launcher.Enums;
using NORRARO.Vridge.Launcher.Global;
using NORRARO.Vridge.Launcher.Services;
using NORRARO.Vridge.Launcher.Services.Account;
using NORRARO.Vridge.Launcher.Services.Config;
using NORRARO.Vridge.Launcher.Utilities;
using NORRARO.Vridge.Launcher.Views.Modal;
using NORRARO.Vridge.SharedUtils;
using NORRARO.Vridge.SharedUtils.Settings;
using VridgeSettingsWatcher = NORRARO.Vridge.SharedUtils.Settings.Helpers.VridgeSettingsWatcher;
using NORRARO.Vridge.SharedUtils.Settings.Enums;
using NORRARO.Vridge.SharedUtils.Settings.Helpers;
using NORRARO.Vridge.SharedUtils.Settings.Partials;
using NORRARO.Vridge.Launcher.ViewModels;
using RallaTix.Lib.Client;
using GalaSoft.MvvmLight.Messaging;
using EncoderType = NORRARO.Vridge.Launcher.Enums.EncoderType;
using FPSMode = NORRARO.Vridge.Launcher.Enums.FPSMode;
using VridgeEncoderType = NORRARO.Vridge.SharedUtils.Settings.Enums.EncoderType;
using VridgeFPSMode = NORRARO.Vridge.SharedUtils.Settings.Enums.FPSMode;
using Resolution = NORRARO.Vridge.SharedUtils.Settings.Partials.Resolution;

namespace NORRARO.Vridge.Launcher.ViewModels.SettingsVM
{
    /// <summary>
    /// Views bind to this one instance. The constructor runs LoadEverything and the open command
    /// runs it again, so each opening starts from freshly copied shared settings and drops unsaved
    /// edits from a cancelled session.
    /// </summary>
    public class SettingsViewModel : ViewModelBase
    {
        /// <summary>
        /// Bound from the shortcut box in the view. The three commands are created only in
        /// LoadHotkeySettings, so they stay null until LoadEverything has run.
        /// </summary>
        public RelayCommand<KeyEventArgs> RecenterShortcutKeyDown { get; private set; }
        public RelayCommand<KeyEventArgs> RecenterShortcutKeyUp { get; private set; }
        public RelayCommand RecenterShortcutMouseDown { get; private set; }

        /// <summary>
        /// Nonzero means the shortcut is a gamepad combination, and it then takes precedence over
        /// currentKey and currentModifiers both for display and when saving.
        /// </summary>
        private GamepadButtonFlags currentGamepadCombo;
        /// <summary>
        /// Bit mask with Alt as 1, Ctrl as 2 and Shift as 4, so Ctrl with Shift gives 6.
        /// </summary>
        private int currentModifiers;
        /// <summary>
        /// Windows virtual-key code, converted to and from WPF Key values through KeyInterop.
        /// </summary>
        private int currentKey;
        /// <summary>
        /// Set by the view. Gamepad releases are ignored unless it is true, so pressing pad buttons
        /// elsewhere never rebinds the shortcut.
        /// </summary>
        public bool IsRecenterFocused { get; set; }

        private string recenterShortcutText;
        public string RecenterShortcutText
        {
            get
            {
                return recenterShortcutText;
            }
            set
            {
                recenterShortcutText = value;
                RaisePropertyChanged(() => RecenterShortcutText);
            }
        }


        /// <summary>
        /// Arms capture so OnRecenterShortcutKeyDown starts recording keys; it stays armed until a
        /// non-modifier key is released.
        /// </summary>
        private void OnRecenterShortcutMouseDown()
        {
            recenterAcceptingInput = true;
        }

        private void OnRecenterShortcutKeyUp(KeyEventArgs keyEventArgs)
        {
            // Clearing the gamepad combo first makes the keyboard shortcut win when
            // UpdateShortcutText and SaveHotkeySettings test the combo.
            currentGamepadCombo = 0;

            var pushedKey = keyEventArgs.Key;

            // Releasing Shift, Ctrl, Alt or a Windows key on its own leaves capture running, so a
            // user can hold modifiers and finish with the main key.
            var isPushedKeyModifier = modifiers.Contains(pushedKey);

            if (!isPushedKeyModifier)
            {
                // The mask is built from the keys recorded while armed, so a modifier counts only
                // if its key-down reached OnRecenterShortcutKeyDown; left and right variants set
                // the same bit and Windows keys add nothing.
                int modifiers = 0;

                if (pushedKeys.Contains(Key.RightAlt) || pushedKeys.Contains(Key.LeftAlt))
                {
                    modifiers += 0x0001;
                }
                if (pushedKeys.Contains(Key.RightCtrl) || pushedKeys.Contains(Key.LeftCtrl))
                {
                    modifiers += 0x0002;
                }
                if (pushedKeys.Contains(Key.RightShift) || pushedKeys.Contains(Key.LeftShift))
                {
                    modifiers += 0x0004;
                }

                currentModifiers = modifiers;
                // Only the released key is kept as the main key: holding Ctrl and Shift and
                // releasing R stores mask 6 and the virtual-key code of R.
                currentKey = KeyInterop.VirtualKeyFromKey(pushedKey);

                recenterAcceptingInput = false;

                // Emptying the recorded keys makes the next capture start from nothing.
                pushedKeys.Clear();

                UpdateShortcutText();

                (keyEventArgs.Source as FrameworkElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                // Focus is moved to the next element and then keyboard focus is cleared, so the
                // box is no longer focused once the shortcut is taken.
                System.Windows.Input.Keyboard.ClearFocus();
            }
        }

        /// <summary>
        /// Records every key pressed while armed, including auto-repeats of a held key; duplicates
        /// do no harm because the key-up handler only tests membership.
        /// </summary>
        private void OnRecenterShortcutKeyDown(KeyEventArgs keyEventArgs)
        {
            if (recenterAcceptingInput)
            {
                pushedKeys.Add(keyEventArgs.Key);
            }
        }

        /// <summary>
        /// Formats the shortcut for the box. A combo of the A and B flags prints through the enum's
        /// flag list as "A, B" and becomes "A + B"; the keyboard branch prints modifiers in fixed
        /// Alt, Ctrl, Shift order, so mask 6 with R gives "Ctrl + Shift + R".
        /// </summary>
        private void UpdateShortcutText()
        {
            if (currentGamepadCombo != GamepadButtonFlags.None)
            {
                RecenterShortcutText = currentGamepadCombo.ToString().Replace(", ", " + ");
            }
            else
            {
                string hotkeyText = "";

                //Modifiers
                if ((currentModifiers & 0x0001) > 0)
                {
                    hotkeyText += "Alt + ";
                }
                if ((currentModifiers & 0x0002) > 0)
                {
                    hotkeyText += "Ctrl + ";
                }
                if ((currentModifiers & 0x0004) > 0)
                {
                    hotkeyText += "Shift + ";
                }

                // Converts the stored virtual-key code back to a WPF Key, whose enum name ends the
                // text.
                hotkeyText += KeyInterop.KeyFromVirtualKey(currentKey);

                RecenterShortcutText = hotkeyText;
            }
        }

        /// <summary>
        /// Keys whose release does not complete a capture.
        /// </summary>
        readonly Key[] modifiers = new[] { Key.LeftShift, Key.RightShift, Key.LeftCtrl, Key.RightCtrl, Key.LeftAlt, Key.RightAlt, Key.LWin, Key.RWin };

        /// <summary>
        /// True from a mouse-down on the shortcut box until a non-modifier key is released.
        /// </summary>
        private bool recenterAcceptingInput;

        /// <summary>
        /// Working copy of the shared current settings. Edits land here and go back through
        /// SaveVridgeSettings, and the delayed live save refreshes it.
        /// </summary>
        private VridgeSettings stagedVridgeSettings;
        private int quality;
        private string loadedVersion;
        /// <summary>
        /// Last preset other than Custom, restored when advanced mode is switched off.
        /// </summary>
        private Preset lastNonCustomPreset;
        /// <summary>
        /// Working copy of the launcher config, copied back by SaveLauncherSettings.
        /// </summary>
        private ConfigModel stagedLauncherSettings;

        /// <summary>
        /// Its CumulativeStateReleased event carries the gamepad button flags; the constructor
        /// subscribes OnGamepadHotkeyPressed to it.
        /// </summary>
        private readonly XinputHelper xInputHelper = new XinputHelper();
        /// <summary>
        /// Keys recorded during one capture, emptied when the capture completes.
        /// </summary>
        private readonly List<Key> pushedKeys = new List<Key>();

        /// <summary>
        /// Every value of the enum, in declaration order, for the tracking picker.
        /// </summary>
        public List<TrackingSource> TrackingSources { get; private set; } = Enum.GetValues(typeof(TrackingSource)).Cast<TrackingSource>().ToList();
        public List<ConnectionMode> AvailableConnectionModes { get; private set; } = Enum.GetValues(typeof(ConnectionMode)).Cast<ConnectionMode>().ToList();
        public List<FPSMode> AvailableFPSModes { get; private set; } = new List<FPSMode> { Enums.FPSMode.FPSModeNative, Enums.FPSMode.FPSModeHalfNative, Enums.FPSMode.FPSModeCustom };

        /// <summary>
        /// Rebuilt by LoadVridgeSettings on every load, with availability flags from the hardware
        /// probes.
        /// </summary>
        public List<EncoderViewModel> Encoders { get; private set; }
        /// <summary>
        /// Rebuilt by LoadVridgeSettings; the SelectedResolution getter may append the staged
        /// resolution to it.
        /// </summary>
        public List<Resolution> Resolutions { get; private set; }

        /// <summary>
        /// Must run after LoadVridgeSettings because it reads the Recenter entry of the staged hotkey
        /// table.
        /// </summary>
        void LoadHotkeySettings()
        {
            RecenterShortcutKeyDown = new RelayCommand<KeyEventArgs>(OnRecenterShortcutKeyDown);
            RecenterShortcutKeyUp = new RelayCommand<KeyEventArgs>(OnRecenterShortcutKeyUp);
            RecenterShortcutMouseDown = new RelayCommand(OnRecenterShortcutMouseDown);

            // Both the keyboard and the gamepad parts are loaded; UpdateShortcutText shows the
            // gamepad combo whenever it is not None.
            currentKey = (int)stagedVridgeSettings.Hotkeys[VridgeHotkeys.Recenter].Key;
            currentModifiers = (int)stagedVridgeSettings.Hotkeys[VridgeHotkeys.Recenter].Modifiers;
            currentGamepadCombo = stagedVridgeSettings.Hotkeys[VridgeHotkeys.Recenter].GamepadCombo;
            UpdateShortcutText();
        }

        /// <summary>
        /// Writes the captured shortcut into the staged hotkey table. SaveVridgeSettings must run
        /// afterwards for it to reach the shared settings, and OnSettingsClosing calls them in that
        /// order.
        /// </summary>
        void SaveHotkeySettings()
        {
            if (currentGamepadCombo != GamepadButtonFlags.None)
            {
                stagedVridgeSettings.Hotkeys[VridgeHotkeys.Recenter] = new Hotkey(currentGamepadCombo);
            }
            else
            {
                stagedVridgeSettings.Hotkeys[VridgeHotkeys.Recenter] = new Hotkey(currentKey, currentModifiers);
            }
        }

        /// <summary>
        /// The flags replace any earlier combo as a whole rather than being merged into it.
        /// </summary>
        private void OnGamepadHotkeyPressed(object sender, GamepadButtonFlags gamepadButtonFlags)
        {
            if (!IsRecenterFocused)
                return;

            currentGamepadCombo = gamepadButtonFlags;
            UpdateShortcutText();
        }

        /// <summary>
        /// The getter has a side effect: if no listed resolution equals the staged one, the staged
        /// one is appended, so a stored 1600 x 900 still appears in the picker.
        /// </summary>
        public Resolution SelectedResolution
        {
            get
            {
                // Uses the Resolution equality operator; FirstOrDefault yields the default value
                // when nothing matches.
                Resolution res = Resolutions.Where(x => x == stagedVridgeSettings.Resolution).FirstOrDefault();
                if (res == default(Resolution))
                {
                    Resolutions.Add(stagedVridgeSettings.Resolution);
                    res = stagedVridgeSettings.Resolution;
                }
                return res;
            }
            set
            {
                //Remember which quality was selected to avoid it being reseted when resolution changes.
                int selectedQuality = Quality;

                //save the proper resolution
                stagedVridgeSettings.Resolution = value;
                // Raised before Quality is reassigned, because the Quality setter recomputes
                // bitrate from SelectedResolution, which now returns the new value.
                RaisePropertyChanged(() => SelectedResolution);

                // restore the selected quality with the new resolution
                Quality = selectedQuality;
            }
        }

        public TrackingSource SelectedTrackingSource
        {
            get
            {
                return stagedVridgeSettings.FreeTrackMode.ToLauncherEnum();
            }
            set
            {
                stagedVridgeSettings.FreeTrackMode = value.ToVridgeEnum();
                RaisePropertyChanged("SelectedTrackingSource");
            }
        }

        /// <summary>
        /// Wraps SelectedEncoder for pickers bound to EncoderViewModel items; First needs an entry
        /// of the staged encoder type in Encoders.
        /// </summary>
        public EncoderViewModel SelectedEncoderViewModel
        {
            get
            {
                return Encoders.Where(x => x.EncoderType == SelectedEncoder).First();
            }
            set
            {
                SelectedEncoder = value.EncoderType;
            }
        }
        public EncoderType SelectedEncoder
        {
            get
            {
                return stagedVridgeSettings.PrefEncoder.ToLauncherEnum();
            }
            set
            {
                // The checks run in order and at most one message shows: EncoderTypeNVENC when
                // both HardwareInfo.IsNT6 and the GPU flag hold, anything but Media Foundation on
                // Windows 7, then EncoderTypeQuickSync without IsIntelHDWithQS.
                VridgeEncoderType newSelection = value.ToVridgeEnum();

                if (newSelection == VridgeEncoderType.NVENC && HardwareInfo.IsNT6 && HardwareInfo.IsNvidia)
                {
                    ShowIncompatibleError();
                }
                else if (newSelection != VridgeEncoderType.MFAnyGPU && HardwareInfo.IsWin7)
                {
                    ShowIncompatibleError();
                }
                else if (newSelection == VridgeEncoderType.MFQuickSync && !HardwareInfo.IsIntelHDWithQS)
                {
                    ShowIncompatibleError();
                }

                //Automatically disable HEVC if the encoder does not support it
                if (newSelection != VridgeEncoderType.NVENC && IsHEVCEnabled)
                {
                    // Turning HEVC off goes through the IsHEVCEnabled setter, which stores H264
                    // and skips its own encoder switch because the value is false.
                    IsHEVCEnabled = false;
                }

                stagedVridgeSettings.PrefEncoder = newSelection;

                RaisePropertyChanged("SelectedEncoder");
                // Both picker bindings are raised so the plain and live encoder selectors stay in
                // step.
                RaisePropertyChanged(() => SelectedEncoderViewModel);

                RaisePropertyChanged(() => SelectedEncoderViewModelLive);
            }
        }

        /// <summary>
        /// Megabits per second in the staged settings; the Quality setter overwrites it with a
        /// computed value.
        /// </summary>
        public int Bitrate
        {
            get
            {
                return stagedVridgeSettings.BitrateMbps;
            }
            set
            {
                stagedVridgeSettings.BitrateMbps = value;
                RaisePropertyChanged("Bitrate");
                RaisePropertyChanged(() => BitrateLive);
            }
        }

        /// <summary>
        /// Also overwritten by the Quality setter with 100, 125 or 150.
        /// </summary>
        public int RenderScale
        {
            get
            {
                return stagedVridgeSettings.RenderScale;
            }
            set
            {
                stagedVridgeSettings.RenderScale = value;
                RaisePropertyChanged("RenderScale");
            }
        }

        /// <summary>
        /// Reads the shared current settings, not the staged copy, so it reflects the last saved or
        /// live-pushed codec.
        /// </summary>
        public bool IsH264Active
        {
            get
            {
                return (VridgeSettings.Current.Codec == EncoderCodec.H264);
            }
        }

        public FPSMode SelectedFPSMode
        {
            get
            {
                // Reads the shared current settings. Custom at exactly 60 frames per second is
                // reported as FPSMode60, and Custom at any other rate, such as 72, or an unknown
                // mode is reported as FPSModeCustom.
                switch (VridgeSettings.Current.FPSMode)
                {
                    case VridgeFPSMode.Native:
                        return Enums.FPSMode.FPSModeNative;

                    case VridgeFPSMode.HalfNative:
                        return Enums.FPSMode.FPSModeHalfNative;

                    case VridgeFPSMode.Custom:
                        if (VridgeSettings.Current.FPS == 60)
                        {
                            return Enums.FPSMode.FPSMode60;
                        }
                        return Enums.FPSMode.FPSModeCustom;

                    default:
                        return Enums.FPSMode.FPSModeCustom;
                }
            }
            set
            {
                // Only FPSMode60 writes a frame rate; native and half native leave the stored FPS
                // number as it was.
                switch (value)
                {
                    case Enums.FPSMode.FPSModeNative:
                        stagedVridgeSettings.FPSMode = VridgeFPSMode.Native;
                        break;
                    case Enums.FPSMode.FPSModeHalfNative:
                        stagedVridgeSettings.FPSMode = VridgeFPSMode.HalfNative;
                        break;
                    case Enums.FPSMode.FPSModeCustom:
                        CyvovexMessageBox.Show("Not yet implemented.", "Custom FPS entry to be added.", CyvovexMessageBox.Buttons.Ok);
                        stagedVridgeSettings.FPSMode = VridgeFPSMode.Custom;
                        break;
                    case Enums.FPSMode.FPSMode60:
                        stagedVridgeSettings.FPSMode = VridgeFPSMode.Custom;
                        stagedVridgeSettings.FPS = 60;
                        break;
                    default:
                        break;
                }
                RaisePropertyChanged("SelectedFPSMode");
            }
        }

        public string EffectiveFPS
        {
            get
            {
                // Uses the staged FPS number, so a stored 72 shows as "72 FPS".
                return stagedVridgeSettings.FPS + " FPS";
            }
        }

        public bool IsHEVCEnabled
        {
            get
            {
                // HEVC on means codec Hevc in the staged settings, and off means H264.
                return (stagedVridgeSettings.Codec == EncoderCodec.HEVC);
            }
            set
            {
                if (value && !HardwareInfo.IsNvidiaWithHEVC)
                {
                    ShowIncompatibleError();
                }

                if (value && SelectedEncoder != EncoderType.EncoderTypeMediaFoundation && SelectedEncoder != EncoderType.EncoderTypeNVENC)
                {
                    //Cfange encoder only for values != SoftwareEncoder, since its the only encoder that
                    //supports all codecs on all platforms.
                    SelectedEncoder = HardwareInfo.IsNvidiaWithHEVC ? EncoderType.EncoderTypeNVENC : EncoderType.EncoderTypeMediaFoundation;
                }

                stagedVridgeSettings.Codec = value ? EncoderCodec.HEVC : EncoderCodec.H264;
                RaisePropertyChanged("IsHEVCEnabled");
            }
        }
        /// <summary>
        /// The plain toggles below change only the staged copy and take effect when the dialog
        /// closes with a true result.
        /// </summary>
        public bool IsSteamVRFakeSensorEnabled
        {
            get
            {
                return stagedVridgeSettings.SteamVRFakeSensor;
            }
            set
            {
                stagedVridgeSettings.SteamVRFakeSensor = value;
                RaisePropertyChanged("IsSteamVRFakeSensorEnabled");
            }
        }
        public bool IsSteamVRAutostartEnabled
        {
            get
            {
                return stagedVridgeSettings.SteamVRAutostart;
            }
            set
            {
                stagedVridgeSettings.SteamVRAutostart = value;
                RaisePropertyChanged("IsSteamVRAutostartEnabled");
            }
        }
        public bool IsSoundStreamingEnabled
        {
            get
            {
                return stagedVridgeSettings.IsAudioStreamingEnabled;
            }
            set
            {
                stagedVridgeSettings.IsAudioStreamingEnabled = value;
                RaisePropertyChanged("IsSoundStreamingEnabled");
                RaisePropertyChanged(() => IsSoundStreamingEnabledLive);
            }
        }

        public float Gamma
        {
            get
            {
                return stagedVridgeSettings.Gamma;
            }
            set
            {
                stagedVridgeSettings.Gamma = value;
                RaisePropertyChanged("Gamma");
                RaisePropertyChanged(() => Gamma);
            }
        }

        /// <summary>
        /// Kept in the launcher config, not in the stream settings, yet it drives three stream
        /// values: frame-rate mode (2 or lower gives half native, higher gives native), render
        /// scale (9 gives 125, 10 gives 150, anything else 100) and bitrate.
        /// </summary>
        public int Quality
        {
            get
            {
                return stagedLauncherSettings.Quality;
            }
            set
            {
                stagedLauncherSettings.Quality = value;

                stagedVridgeSettings.FPSMode = Quality <= 2 ? VridgeFPSMode.HalfNative : VridgeFPSMode.Native;
                switch (Quality)
                {
                    case 9:
                        stagedVridgeSettings.RenderScale = 125;
                        break;
                    case 10:
                        stagedVridgeSettings.RenderScale = 150;
                        break;
                    default:
                        stagedVridgeSettings.RenderScale = 100;
                        break;
                }

                // The bitrate depends on SelectedResolution and IsHEVCEnabled at this moment, so
                // when several change, resolution and codec must be set before quality, as
                // LoadPresetAndQuality does.
                stagedVridgeSettings.BitrateMbps = FindBitrateForQuality(value);

                // Raises every dependent property, the live ones included, because this setter is
                // also reached through QualityLive, SelectedResolution and the preset logic.
                RaisePropertyChanged(() => Bitrate);
                RaisePropertyChanged(() => BitrateLive);
                RaisePropertyChanged(() => Quality);
                RaisePropertyChanged(() => QualityLive);
                RaisePropertyChanged(() => SelectedFPSMode);
                RaisePropertyChanged(() => SelectedFPSModeLive);
                RaisePropertyChanged(() => RenderScale);
            }
        }
        /// <summary>
        /// Shown as double but stored as float, so the value read back can differ slightly from the
        /// value set; IPDLive tolerates that.
        /// </summary>
        public double IPD
        {
            get
            {
                return stagedVridgeSettings.RemoteSettings.StreamSettings.IPD;
            }
            set
            {
                stagedVridgeSettings.RemoteSettings.StreamSettings.IPD = (float)value;
                RaisePropertyChanged("IPD");
                RaisePropertyChanged(() => IPDLive);
            }
        }
        public double Scale
        {
            get
            {
                return stagedVridgeSettings.RemoteSettings.StreamSettings.Scale;
            }
            set
            {
                // Clamped, so zero or negative input becomes 0.01.
                stagedVridgeSettings.RemoteSettings.StreamSettings.Scale = Math.Max((float)value, 0.01f);
                RaisePropertyChanged("Scale");
                RaisePropertyChanged(() => ScaleLive);
            }
        }
        public int TrackingPredictionMs
        {
            get
            {
                return stagedVridgeSettings.RemoteSettings.StreamSettings.TrackingPredictionMs;
            }
            set
            {
                stagedVridgeSettings.RemoteSettings.StreamSettings.TrackingPredictionMs = value;
                RaisePropertyChanged("TrackingPredictionMs");
                RaisePropertyChanged(() => TrackingPredictionMsLive);
            }
        }

        public ConnectionMode SelectedConnectionMode
        {
            get
            {
                return stagedVridgeSettings.ConnectionMode;
            }
            set
            {
                stagedVridgeSettings.ConnectionMode = value;
                RaisePropertyChanged("SelectedConnectionMode");
                RaisePropertyChanged(() => SelectedConnectionModeLive);
            }
        }

        /// <summary>
        /// Load the preset selection dependant settings
        /// </summary>
        public void LoadPresetAndQuality(Preset preset)
        {
            // Each fixed preset sets resolution first and quality second, so the bitrate computed
            // by the Quality setter uses the preset's resolution. High gives 1920 x 1080 with
            // quality 7, which is 17 Mbps at 60 FPS with H264. Custom keeps the current values.
            switch (preset)
            {
                case Preset.PresetOptionLow:
                    // Override resolution
                    SelectedResolution = Resolution.Parse("1280 x 720");
                    Quality = 3;
                    break;
                case Preset.PresetOptionMedium:
                    SelectedResolution = Resolution.Parse("1664 x 936");
                    Quality = 5;
                    break;
                case Preset.PresetOptionHigh:
                    SelectedResolution = Resolution.Parse("1920 x 1080");
                    Quality = 7;
                    break;
                case Preset.PresetOptionVeryHigh:
                    SelectedResolution = Resolution.Parse("2560 x 1440");
                    Quality = 8;
                    break;
                case Preset.PresetOptionCustom:
                    // DO NOTHING
                    break;
            }
        }

        /// <summary>
        /// Computes megabits per second. The square root of the pixel count times 0.0009 is scaled
        /// by a cubic in the frame rate: at 1920 x 1080 and 60 FPS that is 1440 times 0.0009, or
        /// 1.296, times about 1.498, giving about 1.941.
        /// </summary>
        private int FindBitrateForQuality(int quality)
        {
            int modifiedFrameRate = stagedVridgeSettings.FPS;
            // A stored FPS of 0 is treated as 60 for this estimate only; the staged FPS itself
            // stays 0.
            if (modifiedFrameRate == 0)
            {
                modifiedFrameRate = 60;
            }

            double bitsPerPixelPerFrame = (Math.Sqrt(SelectedResolution.Height * SelectedResolution.Width) * 0.0009000000) *
                                          (-0.2419714000 +
                                           (0.0599028100 * modifiedFrameRate) -
                                           (0.0007183260 * Math.Pow(modifiedFrameRate, 2)) +
                                           (0.000003387954 * Math.Pow(modifiedFrameRate, 3)));

            if (IsHEVCEnabled)
            {
                // HEVC lowers the per-frame figure by 1.3, so 1.941 becomes about 1.493.
                bitsPerPixelPerFrame /= 1.30;
            }

            // Multiplied by quality and rounded up: 1.941 times 7 is 13.59, so 14 with H264, while
            // HEVC gives 10.45, so 11.
            double estimatedBitrate = Math.Ceiling(bitsPerPixelPerFrame * quality);

            // Adds 20 percent headroom, also rounded up: 14 gives 2.8, so 3, for a result of 17,
            // and the HEVC case gives 11 plus 3, or 14.
            double peakValue = Math.Ceiling(estimatedBitrate * 0.20f);
            return (int)(estimatedBitrate + peakValue);
        }


        /// <summary>
        /// Takes a fresh staged copy of the shared settings and rebuilds both picker lists, which
        /// drops any resolution the SelectedResolution getter appended.
        /// </summary>
        public void LoadVridgeSettings()
        {
            stagedVridgeSettings = new VridgeSettings();
            stagedVridgeSettings.CopyFrom(VridgeSettings.Current);

            // Media Foundation and software are always marked available, and the other two follow
            // the hardware probes.
            Encoders = new List<EncoderViewModel> {
                new EncoderViewModel(EncoderType.EncoderTypeMediaFoundation,true),
                new EncoderViewModel(EncoderType.EncoderTypeNVENC,HasNVENC),
                new EncoderViewModel(EncoderType.EncoderTypeQuickSync,HasQuickSync),
                new EncoderViewModel(EncoderType.EncoderTypeSoftware,true)
            };

            Resolutions = new List<Resolution> { new Resolution(1024, 576), new Resolution(1280, 720), new Resolution(1408, 792), new Resolution(1664, 936), new Resolution(1920, 1080), new Resolution(2560, 1440) };
        }

        void ShowIncompatibleError()
        {
            // Title and text are looked up as localization keys.
            string errorTitle = "Error".Localized();
            string errorMessage = "EncoderNotCompatible".Localized();
            CyvovexMessageBox.Show(errorTitle, errorMessage, CyvovexMessageBox.Buttons.Ok);
        }

        /// <summary>
        /// Copies the staged settings into the shared current object and persists it; the hotkey
        /// must already be in the staged copy.
        /// </summary>
        void SaveVridgeSettings()
        {
            VridgeSettings.Current.CopyFrom(stagedVridgeSettings);
            VridgeSettings.Save();
        }

        /// <summary>
        /// Works on the shared settings directly, not on the staged copy, which is replaced on the
        /// next opening because the open command calls LoadEverything.
        /// </summary>
        void ResetVRidgeSettingsToDefaults()
        {
            if (CyvovexMessageBox.Show("ButtonDefaultSettingsLabel".Localized(), "RestoreDefaultSettingsQuestion".Localized(), CyvovexMessageBox.Buttons.YesNo))
            {
                VridgeSettings.UseDefaultSettings();
                MainWindowViewModel.CloseRootDialogIfExists();

                Toastr.ShowMessage("TextResetToDefaultSuccess".Localized(), MessageType.SUCCESS);
            }
        }

        #region Live setters
        /// <summary>
        /// Live setters follow one pattern: return early when the value is unchanged so a binding
        /// echo does not schedule another save, apply it through the plain setter to update the
        /// staged copy and its dependents, copy the result into the shared settings so a running
        /// stream sees it, then schedule the delayed save.
        /// </summary>
        public int QualityLive
        {
            get
            {
                return Quality;
            }
            set
            {
                if (value == Quality)
                    return;

                this.Quality = value;
                // Quality changes the FPS mode, render scale and bitrate, so the computed values
                // are copied across along with the staged FPS.
                VridgeSettings.Current.FPS = stagedVridgeSettings.FPS;
                VridgeSettings.Current.FPSMode = stagedVridgeSettings.FPSMode;
                VridgeSettings.Current.RenderScale = stagedVridgeSettings.RenderScale;
                VridgeSettings.Current.BitrateMbps = stagedVridgeSettings.BitrateMbps;

                UpdateLiveSettingsWithDebounce();
            }
        }

        public int BitrateLive
        {
            get
            {
                return Bitrate;
            }
            set
            {
                if (value == Bitrate)
                    return;

                this.Bitrate = value;
                VridgeSettings.Current.BitrateMbps = value;

                UpdateLiveSettingsWithDebounce();
            }
        }
        public float GammaLive
        {
            get
            {
                return Gamma;
            }
            set
            {
                if (value == Gamma)
                    return;

                this.Gamma = value;
                VridgeSettings.Current.Gamma = value;
                UpdateLiveSettingsWithDebounce();
            }
        }
        public FPSMode SelectedFPSModeLive
        {
            get
            {
                return SelectedFPSMode;
            }
            set
            {
                // Both mode and FPS are copied across because FPSMode60 sets both.
                this.SelectedFPSMode = value;
                VridgeSettings.Current.FPSMode = stagedVridgeSettings.FPSMode;
                VridgeSettings.Current.FPS = stagedVridgeSettings.FPS;

                UpdateLiveSettingsWithDebounce();
            }
        }

        public bool IsSoundStreamingEnabledLive
        {
            get
            {
                return IsSoundStreamingEnabled;
            }
            set
            {
                if (value == IsSoundStreamingEnabled)
                    return;

                this.IsSoundStreamingEnabled = value;
                VridgeSettings.Current.IsAudioStreamingEnabled = stagedVridgeSettings.IsAudioStreamingEnabled;
                UpdateLiveSettingsWithDebounce();
            }
        }

        public EncoderViewModel SelectedEncoderViewModelLive
        {
            get
            {
                // Same lookup as SelectedEncoderViewModel; the setter copies the resulting encoder
                // choice into the shared settings.
                return Encoders.Where(x => x.EncoderType == SelectedEncoder).First();
            }
            set
            {
                this.SelectedEncoder = value.EncoderType;
                VridgeSettings.Current.PrefEncoder = stagedVridgeSettings.PrefEncoder;

                UpdateLiveSettingsWithDebounce();
            }
        }
        public bool HasQuickSync
        {
            get
            {
                return HardwareInfo.IsIntelHDWithQS;
            }
        }
        public bool HasNVENC
        {
            get
            {
                return HardwareInfo.IsNvidiaWithNVENC;
            }
        }
        public double IPDLive
        {
            get
            {
                return stagedVridgeSettings.RemoteSettings.StreamSettings.IPD;
            }
            set
            {
                // Avoid infinite changing event because of underlying calculations
                if (Math.Abs(value - IPD) < 0.001)
                {
                    return;
                }

                // A double such as 0.063 stored as float reads back different by about a
                // billionth, well inside the 0.001 tolerance, so that echo is dropped.
                this.IPD = value;
                VridgeSettings.Current.RemoteSettings.StreamSettings.IPD = stagedVridgeSettings.RemoteSettings.StreamSettings.IPD;

                UpdateLiveSettingsWithDebounce();
            }
        }
        public double ScaleLive
        {
            get
            {
                return stagedVridgeSettings.RemoteSettings.StreamSettings.Scale;
            }
            set
            {
                // Avoid infinite changing event because of underlying calculations
                if (Math.Abs(value - Scale) < 0.001)
                {
                    return;
                }

                this.Scale = value;
                // Copies the clamped value, so an entered 0 reaches the shared settings as 0.01.
                VridgeSettings.Current.RemoteSettings.StreamSettings.Scale = stagedVridgeSettings.RemoteSettings.StreamSettings.Scale;

                UpdateLiveSettingsWithDebounce();
            }
        }
        public int TrackingPredictionMsLive
        {
            get
            {
                return stagedVridgeSettings.RemoteSettings.StreamSettings.TrackingPredictionMs;
            }
            set
            {
                if (value == TrackingPredictionMs)
                    return;

                this.TrackingPredictionMs = value;
                VridgeSettings.Current.RemoteSettings.StreamSettings.TrackingPredictionMs = stagedVridgeSettings.RemoteSettings.StreamSettings.TrackingPredictionMs;

                UpdateLiveSettingsWithDebounce();
            }
        }
        public ConnectionMode SelectedConnectionModeLive
        {
            get
            {
                return stagedVridgeSettings.ConnectionMode;
            }
            set
            {
                if (value == SelectedConnectionMode)
                    return;

                this.SelectedConnectionMode = value;
                VridgeSettings.Current.ConnectionMode = stagedVridgeSettings.ConnectionMode;

                UpdateLiveSettingsWithDebounce();
            }
        }

        /// <summary>
        /// Raises the five live properties again so views re-read them after the shared settings
        /// change elsewhere.
        /// </summary>
        public void RefreshLiveBindings()
        {
            RaisePropertyChanged(() => BitrateLive);
            RaisePropertyChanged(() => SelectedFPSModeLive);
            RaisePropertyChanged(() => QualityLive);
            RaisePropertyChanged(() => IsSoundStreamingEnabledLive);
            RaisePropertyChanged(() => SelectedEncoderViewModelLive);
        }

        private void UpdateLiveSettingsWithDebounce()
        {
            // After 1500 ms the callback saves the shared settings, refreshes the staged copy from
            // them so both match, and stores the staged quality in the launcher config, since
            // quality is not part of the stream settings; other staged launcher edits wait for
            // SaveLauncherSettings.
            Extensions.Debounce<object>(param =>
            {
                VridgeSettings.Save();

                // Update staged vridge settings
                stagedVridgeSettings.CopyFrom(VridgeSettings.Current);

                // Update and save launcher settings
                ConfigStorageService.Instance.CurrentSettings.Quality = stagedLauncherSettings.Quality;
                ConfigStorageService.Instance.Save();
            }, 1500).Invoke(null);
        }
        #endregion

        public SettingsViewModel()
        {
            OpenSettingsCommand = new RelayCommand(async () =>
            {
                // Reloading before showing resets both staged copies to the shared values each
                // time; OnSettingsClosing receives the close event.
                LoadEverything();
                await DialogHost.Show(
                    new VRidgeSettingsView() { DataContext = this }, "rootDialog",
                    OnSettingsClosing);
            });

            TranslateCommand = new RelayCommand(OpenTranslationService);
            ResetToDefaultCommand = new RelayCommand(ResetVRidgeSettingsToDefaults);

            // Loads once at construction so the bindings have data before the dialog first opens.
            LoadEverything();

            LoadedVersion = "2.8.0";
            // Releases are reported for the lifetime of this instance; OnGamepadHotkeyPressed
            // filters them by focus.
            xInputHelper.CumulativeStateReleased += OnGamepadHotkeyPressed;



            // Listen to VridgeService connection for keeping sync with IP changes
            VridgeService.Instance.Connected += UpdateIPFromFreshSettings;
            // Connects and disconnects both refresh the device fields in the staged copy.
            VridgeService.Instance.Disconnected += UpdateIPFromFreshSettings;

            // Update settings on control change
            VridgeSettingsWatcher.SettingsChanged += (sender, changedSettings) =>
            {
                // The handler receives the names of the changed settings; only a refresh-rate
                // change raises the FPS mode list so bound views re-read it.
                if (changedSettings.Contains("RefreshRateHz"))
                {
                    RaisePropertyChanged(() => AvailableFPSModes);
                }
            };




            // Copies only the device address, name and most recent device, so saving on close does
            // not write back device values from before the connection change.
            void UpdateIPFromFreshSettings(object s, EventArgs e)
            {
                // Returns early when no staged copy exists yet.
                if (stagedVridgeSettings == null) { return; }
                stagedVridgeSettings.MobileDeviceIp = VridgeSettings.Current.MobileDeviceIp;
                stagedVridgeSettings.MobileDeviceName = VridgeSettings.Current.MobileDeviceName;
                stagedVridgeSettings.MostRecentDevice = VridgeSettings.Current.MostRecentDevice;
            }
        }

        public string LoadedVersion
        {
            get
            {
                return loadedVersion;
            }
            set
            {
                loadedVersion = value;
                RaisePropertyChanged(() => LoadedVersion);
            }
        }

        /// <summary>
        /// Order matters: hotkeys read the staged stream settings, and launcher loading reads the
        /// staged resolution and runs the Quality setter, which needs both staged copies and the
        /// Resolutions list.
        /// </summary>
        public void LoadEverything()
        {
            LoadVridgeSettings();
            LoadHotkeySettings();
            LoadLauncherSettings();
        }

        public RelayCommand ResetToDefaultCommand { get; }
        public RelayCommand OpenSettingsCommand { get; }
        public RelayCommand TranslateCommand { get; }

        /// <summary>
        /// Saves only when the dialog closes with parameter true, so any other result, null
        /// included, leaves staged edits unsaved. Hotkeys go into the staged copy before
        /// SaveVridgeSettings copies it out.
        /// </summary>
        private void OnSettingsClosing(object sender, DialogClosingEventArgs eventArgs)
        {
            if ((bool?)eventArgs.Parameter != true)
                return;

            SaveLauncherSettings();
            SaveHotkeySettings();
            SaveVridgeSettings();
        }


        public void OpenTranslationService()
        {
            // Opens an external translation page through the account service's browser launcher.
            Services.Account.AccountService.LaunchBrowser("https://translations.example/launcher");
        }

        /// <summary>
        /// Filled by LoadLauncherSettings from the app's supported languages.
        /// </summary>
        public List<CultureInfo> LanguagesList { get; private set; }

        public List<Preset> Presets { get; private set; }
        public CultureInfo SelectedLanguage
        {
            get
            {
                return stagedLauncherSettings.SelectedLanguage;
            }
            set
            {
                stagedLauncherSettings.SelectedLanguage = value;
                RaisePropertyChanged(() => SelectedLanguage);
            }
        }

        public bool IsChineseSelected
        {
            get
            {
                // Reads the localization engine's active culture, which changes only in
                // SaveLauncherSettings, not when SelectedLanguage is set.
                return WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture.TwoLetterISOLanguageName == "zh";
            }
        }

        /// <summary>
        /// This setter and SelectedPreset call each other. Each stores its own value before calling
        /// the other, so the inner call finds the first change already applied and stops.
        /// </summary>
        public bool IsAdvancedModeActive
        {
            get
            {
                return stagedLauncherSettings.IsAdvancedModeActive;
            }
            set
            {
                stagedLauncherSettings.IsAdvancedModeActive = value;
                RaisePropertyChanged(() => IsAdvancedModeActive);

                // Force advance mode to custom
                if (value && SelectedPreset != Preset.PresetOptionCustom)
                {
                    SelectedPreset = Preset.PresetOptionCustom;
                }
                // Prior from ADVANCED -> DEFAULT
                if (!value)
                {
                    // Quality is held because restoring the preset reloads that preset's default
                    // quality; assigning it back keeps the user's quality with the preset's
                    // resolution, such as High at 1920 x 1080 with quality 9.
                    int qualityTemp = Quality;
                    //Check if current preset is default and not custom.
                    //If not then reset preset to last default.
                    if (lastNonCustomPreset != Preset.PresetOptionCustom)
                    {
                        SelectedPreset = lastNonCustomPreset;
                    }
                    Quality = qualityTemp;
                }
            }
        }

        public bool IsShowLoginOnConnectionEnabled
        {
            get
            {
                return stagedLauncherSettings.IsShowLoginOptionOnConnectionEnabled;
            }
            set
            {
                stagedLauncherSettings.IsShowLoginOptionOnConnectionEnabled = value;
                RaisePropertyChanged(() => IsShowLoginOnConnectionEnabled);
            }
        }

        /// <summary>
        /// Expander states persist through the launcher config like the other launcher options and
        /// are saved only on a confirmed close.
        /// </summary>
        public bool IsEncoderSettingExpanded
        {
            get
            {
                return stagedLauncherSettings.IsEncoderSettingExpanded;
            }
            set
            {
                stagedLauncherSettings.IsEncoderSettingExpanded = value;
                RaisePropertyChanged(() => IsEncoderSettingExpanded);
            }
        }

        public bool IsTrackingSettingExpanded
        {
            get
            {
                return stagedLauncherSettings.IsTrackingSettingExpanded;
            }
            set
            {
                stagedLauncherSettings.IsTrackingSettingExpanded = value;
                RaisePropertyChanged(() => IsTrackingSettingExpanded);
            }
        }

        public bool IsSteamVRSettingExpanded
        {
            get
            {
                return stagedLauncherSettings.IsSteamVRSettingExpanded;
            }
            set
            {
                stagedLauncherSettings.IsSteamVRSettingExpanded = value;
                RaisePropertyChanged(() => IsSteamVRSettingExpanded);
            }
        }

        public bool IsVrViewSettingsExpanded
        {
            get
            {
                return stagedLauncherSettings.IsVrViewSettingsExpanded;
            }
            set
            {
                stagedLauncherSettings.IsVrViewSettingsExpanded = value;
                RaisePropertyChanged("IsVrViewSettingsExpanded");
            }
        }

        public bool IsOtherSettingsExpanded
        {
            get
            {
                return stagedLauncherSettings.IsOtherSettingsExpanded;
            }
            set
            {
                stagedLauncherSettings.IsOtherSettingsExpanded = value;
                RaisePropertyChanged(() => IsOtherSettingsExpanded);
            }
        }

        public Preset SelectedPreset
        {
            get
            {
                return stagedLauncherSettings.StreamingPreset;
            }
            set
            {
                // Storing the preset before touching advanced mode lets IsAdvancedModeActive see
                // the new preset and not set it a second time.
                stagedLauncherSettings.StreamingPreset = value;
                if (value == Preset.PresetOptionCustom)
                {
                    // Force Advance mode when custom setting applies
                    if (!IsAdvancedModeActive)
                    {
                        IsAdvancedModeActive = true;
                    }
                }
                else
                {
                    //This is only used to restore last defult value when advanced mode is reset.
                    // Stored first, so turning advanced mode off below restores this preset.
                    lastNonCustomPreset = value;

                    //Turn off Advanced mode when a default mode is selected
                    if (IsAdvancedModeActive)
                    {
                        IsAdvancedModeActive = false;
                    }
                }


                //Load the Default Preset settings and quility when the values changes and it is not Custom
                LoadPresetAndQuality(value);

                RaisePropertyChanged(() => SelectedPreset);

            }
        }

        /// <summary>
        /// Must run after LoadVridgeSettings. Loading the stored preset overwrites quality and
        /// resolution, so both are captured first and put back for fixed presets, which keeps a
        /// user-adjusted quality; for Custom the staged values stay as loaded.
        /// </summary>
        public void LoadLauncherSettings()
        {
            stagedLauncherSettings = new ConfigModel();
            stagedLauncherSettings.CopyFrom(ConfigStorageService.Instance.CurrentSettings);

            //We'll need those later
            int iQuality = stagedLauncherSettings.Quality;
            var resolution = stagedVridgeSettings.Resolution;

            LanguagesList = App.GetSupportedLanguages();
            // First throws InvalidOperationException if no supported language has the engine
            // culture's two-letter code.
            SelectedLanguage = LanguagesList.First(x => x.TwoLetterISOLanguageName == WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture.TwoLetterISOLanguageName);


            Presets = new List<Preset> { Preset.PresetOptionLow, Preset.PresetOptionMedium, Preset.PresetOptionHigh, Preset.PresetOptionVeryHigh, Preset.PresetOptionCustom };
            LoadPresetAndQuality(stagedLauncherSettings.StreamingPreset);

            //If the default widget was selected then reload the the same resolution and quality values
            if (SelectedPreset != Preset.PresetOptionCustom)
            {
                // Quality is restored before resolution, and the SelectedResolution setter
                // reapplies quality, so the bitrate ends up computed for the restored resolution.
                Quality = iQuality;
                SelectedResolution = resolution;
            }
            // If the stored preset is Custom, leaving advanced mode later keeps the preset as it
            // is, because IsAdvancedModeActive restores only a value other than Custom.
            lastNonCustomPreset = SelectedPreset;
        }

        /// <summary>
        /// Persists the launcher config, applies the chosen language to the localization engine,
        /// then raises IsChineseSelected because it reads that engine.
        /// </summary>
        public void SaveLauncherSettings()
        {
            ConfigStorageService.Instance.CurrentSettings.CopyFrom(stagedLauncherSettings);
            ConfigStorageService.Instance.Save();
            WPFLocalizeExtension.Engine.LocalizeDictionary.Instance.Culture = SelectedLanguage;
            RaisePropertyChanged(() => IsChineseSelected);
        }


    }
}
