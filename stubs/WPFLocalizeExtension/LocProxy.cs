// Stand-in for WPFLocalizeExtension's LocProxy (the package is not served): a XAML element whose
// Result is the localized value of the key in Source, in LocalizeDictionary's culture, kept up to
// date when either changes.
using System.ComponentModel;
using System.Windows;

namespace WPFLocalizeExtension.Engine
{
    public class LocProxy : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty =
            DependencyProperty.Register(nameof(Source), typeof(object), typeof(LocProxy),
                new PropertyMetadata(null, (d, e) => ((LocProxy)d).Refresh()));
        public static readonly DependencyProperty ResultProperty =
            DependencyProperty.Register(nameof(Result), typeof(string), typeof(LocProxy));

        public LocProxy()
        {
            // A weak subscription, so that the dictionary does not keep proxies of closed views alive.
            PropertyChangedEventManager.AddHandler(LocalizeDictionary.Instance, (s, e) => Refresh(), nameof(LocalizeDictionary.Culture));
        }

        /// <summary>The key to localize.</summary>
        public object Source
        {
            get => GetValue(SourceProperty);
            set => SetValue(SourceProperty, value);
        }

        public string Result
        {
            get => (string)GetValue(ResultProperty);
            set => SetValue(ResultProperty, value);
        }

        private void Refresh()
        {
            var key = Source?.ToString();
            Result = string.IsNullOrEmpty(key) ? null
                : LocalizeDictionary.Instance.GetLocalizedObject(key, this, LocalizeDictionary.Instance.Culture)?.ToString();
        }
    }
}
