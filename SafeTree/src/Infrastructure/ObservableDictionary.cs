/*
 * Wraps a private Dictionary and, after each change made through its own members, raises
 * CollectionChanged with KeyValuePair items, so a view can follow a key-to-value map. Each writer
 * updates the inner dictionary before raising, so handlers already read the new contents. An Add
 * that throws on a duplicate key, or a Remove of a missing key, raises nothing, while Clear raises
 * Reset even on an empty map.
 */
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace SafeTree.Infrastructure
{
    /// <summary>
    /// A dictionary that reports each change as a KeyValuePair: a new key as Add, a removed key as
    /// Remove and a new value under an existing key as Replace.
    /// </summary>
    public class ObservableDictionary<TKey, TValue> : IDictionary<TKey, TValue>, INotifyCollectionChanged
    {
        /// <summary>
        /// Every read and write goes to this one dictionary, and Keys, Values and the enumerators
        /// expose it directly.
        /// </summary>
        private readonly Dictionary<TKey, TValue> _items = new Dictionary<TKey, TValue>();

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        public TValue this[TKey key]
        {
            get => _items[key];
            set
            {
                var item = new KeyValuePair<TKey, TValue>(key, value);
                // Whether the key was present before the write picks the action: assigning to a
                // present key gives Replace with the old pair, even when the value is equal.
                if (_items.TryGetValue(key, out var old))
                {
                    _items[key] = value;
                    CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, item, new KeyValuePair<TKey, TValue>(key, old)));
                }
                else
                {
                    _items[key] = value;
                    CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, item));
                }
            }
        }

        public ICollection<TKey> Keys => _items.Keys;
        public ICollection<TValue> Values => _items.Values;
        public int Count => _items.Count;
        public bool IsReadOnly => false;

        /// <summary>
        /// Throws on an existing key, like Dictionary.Add.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            // Dictionary.Add throws before the event line is reached, so a duplicate key leaves
            // both the contents and the listeners untouched.
            _items.Add(key, value);
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, new KeyValuePair<TKey, TValue>(key, value)));
        }

        public bool Remove(TKey key)
        {
            if (!_items.Remove(key, out var old))
            {
                return false;
            }
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Remove, new KeyValuePair<TKey, TValue>(key, old)));
            return true;
        }

        public void Clear()
        {
            _items.Clear();
            // Reset carries no items, so listeners must read the collection again.
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        public bool ContainsKey(TKey key) => _items.ContainsKey(key);
        public bool TryGetValue(TKey key, out TValue value) => _items.TryGetValue(key, out value);
        public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
        public bool Contains(KeyValuePair<TKey, TValue> item) => ((ICollection<KeyValuePair<TKey, TValue>>)_items).Contains(item);
        /// <summary>
        /// The pair is removed only when both its key and its value match the stored entry, and the
        /// event then reports the stored pair through Remove(key).
        /// </summary>
        public bool Remove(KeyValuePair<TKey, TValue> item) => Contains(item) && Remove(item.Key);
        public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) => ((ICollection<KeyValuePair<TKey, TValue>>)_items).CopyTo(array, arrayIndex);
        public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}
