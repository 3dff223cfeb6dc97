/*
 * Keeps a sorted list of keys that is built once, on the first GetValues call, from the key
 * collection passed to it, and is then kept current by Add and Remove. Before that first read, Add
 * and Remove do nothing. After it, keys larger than the last one are appended, and other keys wait
 * in a pending list that the next GetValues sorts and merges into a new list under a lock.
 */
namespace Cyriren.SearchEngine.InMemory{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// Lazily materialized, sorted snapshot of a key collection. Keys added
    /// in order are appended directly; keys added out of order are kept
    /// pending and merged into the snapshot on the next read.
    /// </summary>
    internal sealed class SortedKeyCache<T>
    {
        private readonly IComparer<T> _comparer;
        private readonly object _sync;

        // _values is the materialized, key-ordered snapshot (null until the
        // first read). _pending holds keys added out of order since the last
        // merge; null means the snapshot is already fully ordered.
        private List<T> _values;
        private List<T> _pending;

        public SortedKeyCache(IComparer<T> comparer = null)
        {
            _comparer = comparer ?? Comparer<T>.Default;
            _sync = new object();
        }

        public void Add(T value)
        {
            var values = _values;

            // There is no snapshot to update before the first GetValues; that call builds it from
            // the key collection it is given.
            if (values is null)
            {
                return;
            }

            // Appending keeps the list sorted only while nothing is pending and the key is
            // strictly larger than the last one; with values [3, 8], adding 9 appends, while
            // adding 5 or 8 goes to pending.
            if (_pending is null &&
                (values.Count == 0 || _comparer.Compare(values[values.Count - 1], value) < 0))
            {
                values.Add(value);
                return;
            }

            (_pending ??= new List<T>()).Add(value);
        }

        public void Remove(T value)
        {
            var values = _values;

            if (values is null)
            {
                return;
            }

            // BinarySearch depends on the snapshot being sorted by the same comparer; a negative
            // result means the key is not in the snapshot, though it may still be pending.
            var index = values.BinarySearch(value, _comparer);

            if (index >= 0)
            {
                values.RemoveAt(index);
                return;
            }

            var pending = _pending;

            if (pending is not null)
            {
                for (var i = 0; i < pending.Count; i++)
                {
                    if (_comparer.Compare(pending[i], value) == 0)
                    {
                        pending.RemoveAt(i);
                        return;
                    }
                }
            }
        }

        public List<T> GetValues(ICollection<T> keys)
        {
            List<T> values;

            // Fast path without the lock: when nothing is pending, the current snapshot is
            // returned as it is.
            if (System.Threading.Volatile.Read(ref _pending) is null &&
                (values = System.Threading.Volatile.Read(ref _values)) is not null)
            {
                return values;
            }

            lock (_sync)
            {
                // First read: copies and sorts the keys argument; later calls ignore that
                // argument.
                if (_values is null)
                {
                    values = new List<T>(keys);
                    values.Sort(_comparer);

                    System.Threading.Volatile.Write(ref _values, values);
                }
                else if (_pending is not null)
                {
                    // Two-way merge of the sorted snapshot and the sorted pending keys, where the
                    // snapshot element goes first on ties; with values [1, 4, 7] and pending [5,
                    // 2], pending sorts to [2, 5] and the result is [1, 2, 4, 5, 7].
                    _pending.Sort(_comparer);

                    values = new List<T>(_values.Count + _pending.Count);

                    var i = 0;
                    var j = 0;

                    while (i < _values.Count && j < _pending.Count)
                    {
                        values.Add(_comparer.Compare(_values[i], _pending[j]) <= 0 ? _values[i++] : _pending[j++]);
                    }

                    while (i < _values.Count)
                    {
                        values.Add(_values[i++]);
                    }

                    while (j < _pending.Count)
                    {
                        values.Add(_pending[j++]);
                    }

                    // A new list is published instead of editing the old one, so a list returned
                    // earlier is not rearranged by the merge; pending is cleared afterwards so the
                    // fast path sees the merged list.
                    System.Threading.Volatile.Write(ref _values, values);
                    System.Threading.Volatile.Write(ref _pending, null);
                }

                return _values;
            }
        }
    }
}
