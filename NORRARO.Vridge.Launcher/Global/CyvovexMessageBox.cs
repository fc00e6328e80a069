/*
 * The launcher's modal message box: a VRidgeDialog on the UI thread, true when it is closed with
 * Ok or Yes.
 */
using System.Windows;
using NORRARO.Vridge.Launcher.Views.Windows;

namespace NORRARO.Vridge.Launcher.Global
{
    public static class CyvovexMessageBox
    {
        public enum Buttons
        {
            Ok,
            YesNo
        }

        public static bool Show(string title, string text, Buttons buttons = Buttons.Ok)
        {
            return Application.Current.Dispatcher.Invoke(() => new VRidgeDialog(title, null, text, buttons).ShowDialog() == true);
        }
    }
}
