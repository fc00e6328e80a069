// Stand-in for MaterialDesignThemes.Wpf's DialogHost (the package is not served): a ContentControl
// that shows its DialogContent on a dimmed layer over its Content while IsOpen. Show opens a dialog
// on the loaded host of the given Identifier and completes with the parameter the dialog is closed
// with (CloseDialogCommand's CommandParameter, or DialogSession.Close); a closing handler may cancel
// the close. Setting IsOpen to false ends the session with no parameter (null).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://materialdesigninxaml.net/winfx/xaml/themes", "MaterialDesignThemes.Wpf")]

namespace MaterialDesignThemes.Wpf
{
    public delegate void DialogOpenedEventHandler(object sender, DialogOpenedEventArgs eventArgs);
    public delegate void DialogClosingEventHandler(object sender, DialogClosingEventArgs eventArgs);

    public class DialogHost : ContentControl
    {
        public static readonly RoutedCommand CloseDialogCommand = new RoutedCommand(nameof(CloseDialogCommand), typeof(DialogHost));

        public static readonly DependencyProperty IdentifierProperty =
            DependencyProperty.Register(nameof(Identifier), typeof(object), typeof(DialogHost));
        public static readonly DependencyProperty DialogContentProperty =
            DependencyProperty.Register(nameof(DialogContent), typeof(object), typeof(DialogHost));
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(DialogHost),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => ((DialogHost)d).OnIsOpenChanged((bool)e.NewValue)));

        private static readonly HashSet<DialogHost> LoadedHosts = new HashSet<DialogHost>();

        private DialogSession session;
        private TaskCompletionSource<object> showResult;
        private DialogClosingEventHandler showClosingHandler;
        private object closeParameter;

        public event DialogOpenedEventHandler DialogOpened;

        public DialogHost()
        {
            // Content below; while open, a dimmed layer that takes the clicks, holding the dialog.
            var dialog = new FrameworkElementFactory(typeof(ContentPresenter));
            dialog.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(DialogContentProperty));
            var panel = new FrameworkElementFactory(typeof(Border));
            panel.SetValue(Border.BackgroundProperty, Brushes.White);
            panel.SetValue(Border.PaddingProperty, new Thickness(16));
            panel.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            panel.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            panel.AppendChild(dialog);
            var layer = new FrameworkElementFactory(typeof(Border));
            layer.SetValue(Border.BackgroundProperty, new SolidColorBrush(Color.FromArgb(0x80, 0, 0, 0)));
            layer.SetValue(VisibilityProperty, new TemplateBindingExtension(IsOpenProperty) { Converter = new BooleanToVisibilityConverter() });
            layer.AppendChild(panel);
            var grid = new FrameworkElementFactory(typeof(Grid));
            grid.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
            grid.AppendChild(layer);
            // The template is set as a local value, so a Template that a style sets is overridden.
            // The library's DialogHost instead takes its template from its theme style, which an
            // application style can replace.
            Template = new ControlTemplate(typeof(DialogHost)) { VisualTree = grid };

            Loaded += (s, e) => LoadedHosts.Add(this);
            Unloaded += (s, e) => LoadedHosts.Remove(this);
            CommandBindings.Add(new CommandBinding(CloseDialogCommand,
                (s, e) => session?.Close(e.Parameter), (s, e) => e.CanExecute = session != null));
        }

        public object Identifier
        {
            get => GetValue(IdentifierProperty);
            set => SetValue(IdentifierProperty, value);
        }

        public object DialogContent
        {
            get => GetValue(DialogContentProperty);
            set => SetValue(DialogContentProperty, value);
        }

        public bool IsOpen
        {
            get => (bool)GetValue(IsOpenProperty);
            set => SetValue(IsOpenProperty, value);
        }

        public static Task<object> Show(object content, object identifier, DialogClosingEventHandler closingEventHandler = null)
        {
            // When several loaded hosts share the identifier, this stub takes whichever the set
            // yields first, whereas the library refuses to choose and throws.
            var host = LoadedHosts.FirstOrDefault(h => Equals(h.Identifier, identifier))
                ?? throw new InvalidOperationException($"No loaded DialogHost has the Identifier '{identifier}'.");
            if (host.IsOpen)
                throw new InvalidOperationException($"The DialogHost '{identifier}' is already open.");
            host.showResult = new TaskCompletionSource<object>();
            host.showClosingHandler = closingEventHandler;
            host.DialogContent = content;
            host.IsOpen = true;
            return host.showResult.Task;
        }

        private void OnIsOpenChanged(bool isOpen)
        {
            // CloseDialogCommand can run only while a session is open.
            CommandManager.InvalidateRequerySuggested();
            if (isOpen)
            {
                session = new DialogSession(this);
                DialogOpened?.Invoke(this, new DialogOpenedEventArgs(session));
                return;
            }
            if (session != null)
                session.IsEnded = true;
            var result = showResult;
            object parameter = closeParameter;
            session = null;
            showResult = null;
            showClosingHandler = null;
            closeParameter = null;
            result?.TrySetResult(parameter);
        }

        internal void Close(DialogSession closing, object parameter)
        {
            if (closing != session)
                return;
            var args = new DialogClosingEventArgs(closing, parameter);
            // Only the handler passed to Show is asked before the close. The library's
            // DialogClosing event and closing callbacks are not raised here, and a dialog opened
            // by setting IsOpen has no handler to cancel it.
            showClosingHandler?.Invoke(this, args);
            if (args.IsCancelled || closing != session)
                return;
            closeParameter = parameter;
            IsOpen = false;
        }
    }

    /// <summary>One opening of a DialogHost, from Show (or IsOpen) to its close.</summary>
    public class DialogSession
    {
        private readonly DialogHost host;

        internal DialogSession(DialogHost host)
        {
            this.host = host;
        }

        public bool IsEnded { get; internal set; }

        public void Close(object parameter) => host.Close(this, parameter);
    }

    public class DialogOpenedEventArgs : EventArgs
    {
        public DialogOpenedEventArgs(DialogSession session)
        {
            Session = session;
        }

        public DialogSession Session { get; }
    }

    public class DialogClosingEventArgs : EventArgs
    {
        public DialogClosingEventArgs(DialogSession session, object parameter)
        {
            Session = session;
            Parameter = parameter;
        }

        public DialogSession Session { get; }
        public object Parameter { get; }
        public bool IsCancelled { get; private set; }

        /// <summary>Keeps the dialog open.</summary>
        public void Cancel() => IsCancelled = true;
    }
}
