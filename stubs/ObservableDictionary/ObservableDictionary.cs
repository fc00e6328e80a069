// Stand-in for Dr. WPF's ObservableDictionary (a source file, not a served package): a dictionary
// that tells WPF of each change, so bindings to its indexer (Path=Dict[Key]) and to the dictionary
// as a collection update.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;

namespace DrWPF.Windows.Data
{
    public class ObservableDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, INotifyCollectionChanged, INotifyPropertyChanged
    {
        private readonly Dictionary<TKey, TValue> entries = new Dictionary<TKey, TValue>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Reading a missing key throws; writing one adds it.</summary>
        public TValue this[TKey key]
        {
            get => entries[key];
            set
            {
                entries[key] = value;
                OnChanged();
            }
        }

        public void Add(TKey key, TValue value)
        {
            entries.Add(key, value);
            OnChanged();
        }

        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => entries.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void OnChanged()
        {
            // "Item[]" is the name by which WPF refreshes every binding to the indexer.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}
