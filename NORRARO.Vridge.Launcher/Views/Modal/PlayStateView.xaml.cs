/*
 * Code-behind whose constructor only builds the view from its XAML.
 */
namespace NORRARO.Vridge.Launcher.Views.Modal
{
    public partial class PlayStateView
    {
        public PlayStateView()
        {
            InitializeComponent();
        }
    }
}
