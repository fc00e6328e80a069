/*
 * Holds one live-settings tab: a title and its settings control, both fixed at construction, plus
 * an IsActive flag that is the only state that changes and notifies bindings.
 */
using System.Windows.Controls;
using GalaSoft.MvvmLight;

namespace NORRARO.Vridge.Launcher.ViewModels.Settings.Live_Tabs
{
    public class SettingsTabViewModel : ViewModelBase
    {
        private string name;

        public string Name => name;

        private bool isActive;

        public bool IsActive
        {
            get => isActive;
            set { isActive = value; RaisePropertyChanged(() => IsActive); }
        }

        private UserControl liveSettingsControl;

        public UserControl LiveSettingsControl => liveSettingsControl;

        public SettingsTabViewModel(string name, UserControl liveSettingsControl)
        {
            this.name = name;
            this.liveSettingsControl = liveSettingsControl;

            // Every tab starts inactive; only GoToState in the tab manager switches the fixed tabs
            // on.
            IsActive = false;
        }
    }
}
