/*
 * Removes the dotted focus rectangle from every element of the launcher: each element that gets
 * the keyboard focus loses its focus visual style.
 */
using System.Windows;

namespace NORRARO.Vridge.Launcher.Resources
{
    public static class FocusVisualStyleRemover
    {
        public static void Init()
        {
            EventManager.RegisterClassHandler(typeof(FrameworkElement), UIElement.GotFocusEvent,
                new RoutedEventHandler((sender, e) => ((FrameworkElement)sender).FocusVisualStyle = null), true);
        }
    }
}
