using NORRARO.Vridge.Launcher.ViewModels.SettingsVM;

namespace NORRARO.Vridge.Launcher.Views.Modal
{
    public partial class VRidgeSettingsView
    {
        public VRidgeSettingsView()
        {
            InitializeComponent();
            // The shortcut box hands its clicks and keys to the capture commands, and tells the
            // view-model while it holds the focus (gamepad combos are taken only then).
            recenterShortcut.PreviewMouseDown += (s, e) => Settings.RecenterShortcutMouseDown?.Execute(null);
            recenterShortcut.PreviewKeyDown += (s, e) => Settings.RecenterShortcutKeyDown?.Execute(e);
            recenterShortcut.PreviewKeyUp += (s, e) => Settings.RecenterShortcutKeyUp?.Execute(e);
            recenterShortcut.GotFocus += (s, e) => Settings.IsRecenterFocused = true;
            recenterShortcut.LostFocus += (s, e) => Settings.IsRecenterFocused = false;
        }

        private SettingsViewModel Settings => (SettingsViewModel)DataContext;
    }
}
