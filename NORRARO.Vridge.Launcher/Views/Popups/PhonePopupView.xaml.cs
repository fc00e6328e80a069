/*
 * Code-behind whose constructor only builds the view from its XAML.
 */
namespace NORRARO.Vridge.Launcher.Views.Popups
{
    public partial class PhonePopupView
    {
        public PhonePopupView()
        {
            InitializeComponent();
        }
    }
}
