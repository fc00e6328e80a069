/*
 * Builds the launcher's main window with a MainWindowViewModel as its data context and registers
 * it as the application's main window. When the inner dialog opens, it fills the dialog with a
 * play-state view bound to the same view model. A Scroll Lock key handler re-raises the
 * connection-state change notifications.
 */
using System;
using System.Timers;
using MaterialDesignThemes.Wpf;
using NORRARO.Vridge.Launcher.Global;
using NORRARO.Vridge.Launcher.Resources;
using NORRARO.Vridge.Launcher.ViewModels;
using NORRARO.Vridge.Launcher.Views.Modal;
using Action = System.Action;

namespace NORRARO.Vridge.Launcher
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow
    {
        public MainWindow()
        {
            InitializeComponent();
            FocusVisualStyleRemover.Init();
            DataContext = new MainWindowViewModel();
            // Makes Application.Current.MainWindow return this instance.
            System.Windows.Application.Current.MainWindow = this;
        }

        private void BindDebugKeys() {
            KeyUp += (sender, args) => {
                           // Releasing Scroll Lock re-raises change notifications for the three
                           // connection-state properties. Bindings then re-read them even though
                           // no state has changed.
                           if (args.Key == System.Windows.Input.Key.Scroll) {
                               var connectionStateViewModel = (DataContext as MainWindowViewModel).ConnectionStateViewModel;
                               connectionStateViewModel.RaisePropertyChanged(() => connectionStateViewModel.ConnectionState);
                               connectionStateViewModel.RaisePropertyChanged(() => connectionStateViewModel.ConnectionStateIndex);
                               connectionStateViewModel.RaisePropertyChanged(() => connectionStateViewModel.IsTopBarVisible);
                           }
                       };
        }

        private void innerDialog_DialogOpened(object sender, DialogOpenedEventArgs eventArgs)
        {
              // A new PlayStateView is created each time the dialog opens, sharing this window's
              // view model.
              var playStateView = new PlayStateView(){DataContext = DataContext};
              innerDialog.DialogContent = playStateView;
        }
    }
}
