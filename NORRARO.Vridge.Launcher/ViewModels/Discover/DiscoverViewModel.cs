/*
 * The main window's discover page. Nothing in the launcher fills it yet: it holds no content.
 */
using GalaSoft.MvvmLight;

namespace NORRARO.Vridge.Launcher.ViewModels.Discover
{
    public class DiscoverViewModel : ViewModelBase
    {
    }
}
