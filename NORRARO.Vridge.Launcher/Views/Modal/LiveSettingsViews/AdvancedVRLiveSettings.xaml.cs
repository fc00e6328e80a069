/*
 * Code-behind whose constructor only builds the view from its XAML.
 */
namespace NORRARO.Vridge.Launcher.Views.Modal.LiveSettingsViews
{
    public partial class AdvancedVRLiveSettings
    {
        public AdvancedVRLiveSettings()
        {
            InitializeComponent();
        }
    }
}
