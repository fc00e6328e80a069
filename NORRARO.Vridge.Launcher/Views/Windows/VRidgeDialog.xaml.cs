/*
 * Builds a modal message window from three strings and a button choice. YesNo shows the Yes and No
 * buttons, and any other choice shows OK alone. Accept closes the window with a true result.
 */
using System.Windows;
using NORRARO.Vridge.Launcher.Global;

namespace NORRARO.Vridge.Launcher.Views.Windows
{
    /// <summary>
    /// ShowDialog gives true for OK or Yes, false for No, closing the window or Esc.
    /// </summary>
    public partial class VRidgeDialog
    {
        public VRidgeDialog(string headline, string caption, string text, CyvovexMessageBox.Buttons buttons)
        {
            InitializeComponent();
            // The headline serves as both the window title and the large heading text.
            Title = headline;
            this.headline.Text = headline;
            this.caption.Text = caption;
            this.text.Text = text;
            bool yesNo = buttons == CyvovexMessageBox.Buttons.YesNo;
            ok.Visibility = yesNo ? Visibility.Collapsed : Visibility.Visible;
            yes.Visibility = no.Visibility = yesNo ? Visibility.Visible : Visibility.Collapsed;
        }

        private void Accept(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window opened with ShowDialog closes it.
            DialogResult = true;
        }
    }
}
