/*
 * Sends log messages through a static Logger wrapper to the shared logger, and drives a debug
 * window that lists log lines and runs connection tests. OutputToLog reaches the window through a
 * static reference to the most recently constructed instance, so a window must exist before it is
 * called.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using NORRARO.Vridge.API.ClientInternal.Proxy;
using NORRARO.Vridge.Launcher.ViewModels;

namespace NORRARO.Vridge.Launcher
{
	class Logger {
		/// <summary>
		/// Debug messages are written at the shared logger's Info level, not at a separate debug
		/// level.
		/// </summary>
		public static void Debug(string msg)
		{
			NORRARO.Vridge.SharedUtils.SharedLogger.Info(msg);
		}

		public static void Info(string msg)
		{
			NORRARO.Vridge.SharedUtils.SharedLogger.Info(msg);
		}

		public static void Error(string msg)
		{
			NORRARO.Vridge.SharedUtils.SharedLogger.Error(msg);
		}

		public static void Fatal(string msg) {
			NORRARO.Vridge.SharedUtils.SharedLogger.Fatal(msg);
		}

		public static void Warn(string msg) {
			NORRARO.Vridge.SharedUtils.SharedLogger.Warn(msg);
		}

		public static void Verbose(string msg) {
			NORRARO.Vridge.SharedUtils.SharedLogger.Verbose(msg);
		}
	}


	/// <summary>
	///     Interaction logic for DebugWindow.xaml
	/// </summary>
	public partial class DebugWindow
	{
		public ObservableCollection<string> LogLines { get; } = new ObservableCollection<string>();
		/// <summary>
		/// Set by each constructor call, so a later window replaces an earlier one as the target of
		/// OutputToLog.
		/// </summary>
		private static DebugWindow windowInstance;

		private APIClientInternal VridgeAPI;

		public DebugWindow()
		{
			InitializeComponent();
			windowInstance                = this;
			windowInstance.DataContext    = this;
			CreateLogWindow();

			VridgeAPI = new APIClientInternal();
		}

		private void CreateLogWindow() {
			// After every change to the log list, scrolls the list box to its last line. The
			// ScrollViewer is found as the first child of the list box's first visual child (a
			// Border). Any failure here, such as the template not yet being applied, is swallowed.
			LogLines.CollectionChanged += (object sender, NotifyCollectionChangedEventArgs args) =>
											{
												try
												{
													var scrollViewer = (ScrollViewer) VisualTreeHelper.GetChild((Border)VisualTreeHelper.GetChild(lbxLog, 0), 0);
													scrollViewer.ScrollToBottom();
												}
												catch (Exception ex) { }
											};

			Logger.Debug("Started debug window");
		}

		public static void OutputToLog(string msg) {
			// Invoke blocks the caller until the UI thread has added the line, because the
			// collection is bound to the list box.
			windowInstance.Dispatcher.Invoke( () => {
												  windowInstance.LogLines.Add(msg);
											  });
		}

		private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
		{
			Logger.Debug("VRidge Online: " + VridgeAPI.InteropProxy.IsOnline);
		}

	    private void IP_KeyDown(object sender, KeyEventArgs e)
	    {
		    // On Enter, parsing only serves to log an error for text that is not an IP address;
		    // the test call below runs in either case.
		    if (e.Key == Key.Return)
		    {
			    try {
				    IPAddress.Parse(((TextBox) sender).Text);
			    }
			    catch (Exception exception) {
				    Logger.Error("Invalid ip address: \n" + exception);
			    }

			    VridgeAPI.InteropProxy.TestDesktopToEnet(((TextBox)sender).Text);
	        }
	    }
	}
}
