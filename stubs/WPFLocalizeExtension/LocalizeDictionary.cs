// Stand-in for WPFLocalizeExtension's LocalizeDictionary (the package is not served): the current UI
// culture, and the localized values of keys read from the program's own resources, the
// "<assembly>.Resources.Strings" resource of whichever loaded assembly holds one. Asking for a string
// needs no WPF running.
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows;

namespace WPFLocalizeExtension.Engine
{
    public class LocalizeDictionary : INotifyPropertyChanged
    {
        public static LocalizeDictionary Instance { get; } = new LocalizeDictionary();

        private CultureInfo culture = Thread.CurrentThread.CurrentUICulture;
        private ResourceManager strings;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>The culture of the localized values; setting it also sets the thread's UI culture.</summary>
        public CultureInfo Culture
        {
            get => culture;
            set
            {
                culture = value;
                Thread.CurrentThread.CurrentUICulture = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Culture)));
            }
        }

        /// <summary>The value of <paramref name="key"/> in <paramref name="culture"/>, null when no resource holds it.</summary>
        public object GetLocalizedObject(string key, DependencyObject target, CultureInfo culture)
        {
            return Strings?.GetObject(key, culture);
        }

        private ResourceManager Strings
        {
            get
            {
                if (strings != null)
                    return strings;
                // Searched again on each call until the assembly holding the strings is loaded.
                var holder = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => !a.IsDynamic
                    && a.GetManifestResourceNames().Contains(a.GetName().Name + ".Resources.Strings.resources"));
                if (holder != null)
                    strings = new ResourceManager(holder.GetName().Name + ".Resources.Strings", holder);
                return strings;
            }
        }
    }
}
