/*
 * Keeps, for each holder id, a set of int items. The public holder id is kept apart in a lazily
 * created set, and every other holder gets its own set in a lazily created dictionary. Enumeration
 * yields the holder ids: the public one first, and only if its set is non-empty, then the private
 * holder keys. Removing the public holder empties its set but keeps the set. A private holder's
 * entry is dropped once its last item is removed.
 */
using System.Collections;

namespace Cyriren.SearchEngine.InMemory;

internal class HoldersToEntityMap : IEnumerable<int>
{
    private HashSet<int>? _items;
    private Dictionary<int, HashSet<int>>? _map;

    /// <summary>
    /// The returned set is the stored one, so callers add items into it directly and a private
    /// holder's entry is created on first use.
    /// </summary>
    public HashSet<int> GetOrAdd(int holder)
    {
        if (holder == DocumentEntity.PublicHolderId)
        {
            return _items ??= [];
        }
        else
        {
            _map ??= [];
            return _map.GetOrAdd(holder, x => []);
        }
    }

    public HashSet<int>? Get(int holder) => holder == DocumentEntity.PublicHolderId ? _items : _map?.GetValueOrDefault(holder);

    public bool Remove(int holder)
    {
        if (holder == DocumentEntity.PublicHolderId)
        {
            _items?.Clear();
            // Reports true for the public holder even when there was nothing to clear.
            return true;
        }
        // False when the dictionary was never created or the holder has no entry.
        return _map is not null && _map.Remove(holder);
    }

    public bool RemoveItem(int holder, int item)
    {
        var items = holder == DocumentEntity.PublicHolderId ? _items : _map?.GetValueOrDefault(holder);
        if (items is null || !items.Remove(item))
            return false;
        // Non-public empty holders are removed entirely.
        if (items.Count == 0 && holder != DocumentEntity.PublicHolderId) _map?.Remove(holder);
        return true;
    }

    public HashSet<int>? GetValueOrDefault(int holder)
        => holder == DocumentEntity.PublicHolderId ? _items : _map?.GetValueOrDefault(holder);

    /// <summary>
    /// The public holder is announced only when its set has items, which matches how Count counts
    /// it.
    /// </summary>
    public Enumerator GetEnumerator() => new(_items?.Count > 0, _map);
    IEnumerator<int> IEnumerable<int>.GetEnumerator() => GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public struct Enumerator : IEnumerator<int>
    {
        private bool _publicPending;
        private readonly bool _hasMap;
        private Dictionary<int, HashSet<int>>.Enumerator _entries;

        /// <summary>
        /// When map is null, _entries stays default, and _hasMap records that it must not be
        /// advanced.
        /// </summary>
        internal Enumerator(bool hasPublic, Dictionary<int, HashSet<int>>? map)
        {
            _publicPending = hasPublic;
            _hasMap = map is not null;
            _entries = map?.GetEnumerator() ?? default;
            Current = default;
        }

        public int Current { get; private set; }
        object? IEnumerator.Current => Current;

        /// <summary>
        /// Yields the public holder once, then walks the dictionary keys in its own order.
        /// </summary>
        public bool MoveNext()
        {
            if (_publicPending)
            {
                _publicPending = false;
                Current = DocumentEntity.PublicHolderId;
                return true;
            }
            if (!_hasMap || !_entries.MoveNext()) return false;
            Current = _entries.Current.Key;
            return true;
        }

        public void Dispose() => _entries.Dispose();
        void IEnumerator.Reset() => throw new NotSupportedException();
    }

    public IReadOnlyCollection<int> this[int holder]
    {
        get
        {
            // Hands back the stored set itself rather than a snapshot, so later changes show
            // through.
            if (holder == DocumentEntity.PublicHolderId) return _items ?? (IReadOnlyCollection<int>)[];
            // Absent holders yield an empty collection.
            return _map is not null && _map.TryGetValue(holder, out var o) ? o : (IReadOnlyCollection<int>)[];
        }
    }

    /// <summary>
    /// True when this map holds no private holder entries.
    /// </summary>
    public bool HasOnlyPublicHolder => _map is null || _map.Count == 0;

    /// <summary>Number of non-empty holder entries (public bucket + each private holder).</summary>
    public int Count => (_items?.Count > 0 ? 1 : 0) + (_map?.Count ?? 0);

    /// <summary>
    /// The public set object is kept and emptied, while the private dictionary is discarded and
    /// recreated on the next GetOrAdd.
    /// </summary>
    public void Clear()
    {
        _items?.Clear();
        _map = null;
    }
}
