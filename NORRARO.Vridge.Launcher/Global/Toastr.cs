/*
 * Toast notifications: the last message and its type, which the main window shows through its
 * bindings to these static properties; each message is also logged.
 */
using System;
using System.ComponentModel;

namespace NORRARO.Vridge.Launcher.Global
{
    public static class Toastr
    {
        public static string Message { get; private set; }
        public static MessageType Type { get; private set; }

        /// <summary>WPF's change notice for static properties.</summary>
        public static event EventHandler<PropertyChangedEventArgs> StaticPropertyChanged;

        public static void ShowMessage(string message, MessageType type)
        {
            Logger.Info($"{type}: {message}");
            Type = type;
            Message = message;
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(Type)));
            StaticPropertyChanged?.Invoke(null, new PropertyChangedEventArgs(nameof(Message)));
        }
    }
}
