/*
 * Code-behind whose constructor only builds the view from its XAML.
 */
namespace NORRARO.Vridge.Launcher.Views.Modal.LiveSettingsViews.Integrations
{
    public partial class Model2DOFLiveSettings
    {
        public Model2DOFLiveSettings()
        {
            InitializeComponent();
        }
    }
}
