/*
 * Code-behind whose constructor only builds the view from its XAML.
 */
namespace NORRARO.Vridge.Launcher.Views.Modal.StaticSettingsViews.Integrations
{
    public partial class MouseKeyboardSettings
    {
        public MouseKeyboardSettings()
        {
            InitializeComponent();
        }
    }
}
