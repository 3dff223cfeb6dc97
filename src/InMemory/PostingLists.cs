namespace Cyriren.SearchEngine.InMemory{
    using System;
    using System.Collections;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// Set of token ids under one key (a term or a value). A single id is kept as a
    /// plain int; a second distinct id promotes the list to a HashSet,
    /// which is kept even when it shrinks back to one id.
    /// </summary>
    internal struct TokenPostingList : IEnumerable<int>
    {
        // Two states:
        //   - _many null: _hasSingle tells whether _single holds an id.
        //   - _many set:  _hasSingle is unused; the HashSet is the set.
        private int _single;
        private bool _hasSingle;
        private HashSet<int> _many;

        public TokenPostingList(int token)
        {
            _single = token;
            _hasSingle = true;
            _many = null;
        }

        /// <summary>
        /// Once promoted, the HashSet count is the answer even when it has dropped to zero or one.
        /// </summary>
        public int Count => _many?.Count ?? (_hasSingle ? 1 : 0);

        /// <summary>
        /// Duplicate adds are ignored in every state, so Count counts distinct ids.
        /// </summary>
        public void Add(int token)
        {
            if (_many is not null)
            {
                _many.Add(token);
                return;
            }

            if (!_hasSingle)
            {
                _single = token;
                _hasSingle = true;
                return;
            }

            // The same id added again while single changes nothing.
            if (_single != token)
            {
                // Second distinct id: promote to the HashSet.
                _many = new HashSet<int> { _single, token };
                // Cleared so the enumerator, which yields _single whenever this flag is set, does
                // not also report the old single value.
                _hasSingle = false;
            }
        }

        public bool Remove(int token)
        {
            if (_many is not null)
            {
                return _many.Remove(token);
            }

            if (!_hasSingle || _single != token)
            {
                return false;
            }

            // _single is left holding the stale value; only the flag says whether it counts.
            _hasSingle = false;
            return true;
        }

        /// <summary>
        /// Unions this list into a candidate set.
        /// </summary>
        public void UnionInto(HashSet<int> target)
        {
            if (_many is not null)
            {
                target.UnionWith(_many);
                return;
            }

            if (_hasSingle)
            {
                target.Add(_single);
            }
        }

        /// <summary>
        /// The enumerator captures the HashSet at this moment; changing that set during enumeration
        /// makes HashSet's enumerator throw.
        /// </summary>
        public Enumerator GetEnumerator() => new Enumerator(_single, _hasSingle, _many);

        IEnumerator<int> IEnumerable<int>.GetEnumerator() => GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// Yields the single id first when present, then every HashSet member; at most one of
        /// the two sources is non-empty.
        /// </summary>
        public struct Enumerator : IEnumerator<int>
        {
            private readonly int _single;
            private bool _pending;
            private readonly bool _hasMany;
            private HashSet<int>.Enumerator _many;

            internal Enumerator(int single, bool pending, HashSet<int> many)
            {
                _single = single;
                _pending = pending;
                _hasMany = many is not null;
                // When there is no set the default enumerator is stored and never advanced,
                // because _hasMany guards each MoveNext.
                _many = many?.GetEnumerator() ?? default;
                Current = 0;
            }

            public int Current { get; private set; }

            object IEnumerator.Current => Current;

            public bool MoveNext()
            {
                if (_pending)
                {
                    _pending = false;
                    Current = _single;
                    return true;
                }

                if (!_hasMany || !_many.MoveNext())
                {
                    return false;
                }

                Current = _many.Current;
                return true;
            }

            public void Dispose()
            {
                _many.Dispose();
            }

            void IEnumerator.Reset() => throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Document ids per holder. The public holder has its own slot, other
    /// holders live in a dictionary. A holder's first document is stored in
    /// a one-element array; a second distinct document promotes the entry
    /// to a HashSet.
    /// </summary>
    internal sealed class TokenDocumentMap
    {
        /// <summary>
        /// The holder id that selects the public slot; every other id is stored in the dictionary.
        /// </summary>
        private const int PublicHolderId = 1;

        private IReadOnlyCollection<int> _public;
        private Dictionary<int, IReadOnlyCollection<int>> _private;

        /// <summary>
        /// Counts holders, not documents: the public slot counts as one when set.
        /// </summary>
        public int Count => (_public is null ? 0 : 1) + (_private?.Count ?? 0);

        public IReadOnlyCollection<int> GetValueOrDefault(int holder)
        {
            return holder == PublicHolderId ? _public : _private?.GetValueOrDefault(holder);
        }

        public bool Add(int holder, int document)
        {
            var entry = GetValueOrDefault(holder);

            // The entry's runtime type carries the state: int[] means exactly one document,
            // HashSet means the entry has been promoted.
            if (entry is HashSet<int> hashSet)
            {
                return hashSet.Add(document);
            }

            if (entry is int[] pair)
            {
                if (pair[0] == document)
                {
                    return false;
                }

                // Promoting replaces the entry, so a collection obtained earlier from
                // GetValueOrDefault no longer reflects later adds for this holder.
                entry = new HashSet<int> { pair[0], document };
            }
            else
            {
                // No entry yet, so the holder starts with a one-element array.
                entry = new[] { document };
            }

            if (holder == PublicHolderId)
            {
                _public = entry;
            }
            else
            {
                (_private ??= new Dictionary<int, IReadOnlyCollection<int>>())[holder] = entry;
            }

            return true;
        }

        public bool RemoveItem(int holder, int document)
        {
            var entry = GetValueOrDefault(holder);

            if (entry is null)
            {
                return false;
            }

            if (entry is HashSet<int> hashSet)
            {
                if (!hashSet.Remove(document))
                {
                    return false;
                }

                // A set that still has documents stays a HashSet; it is not demoted back to an
                // array.
                if (hashSet.Count > 0)
                {
                    return true;
                }
            }
            else if (((int[])entry)[0] != document)
            {
                return false;
            }

            // The holder is dropped once its last document goes, so any entry that is present
            // holds at least one document.
            Remove(holder);
            return true;
        }

        public bool Remove(int holder)
        {
            if (holder == PublicHolderId)
            {
                var existed = _public is not null;
                _public = null;
                return existed;
            }

            return _private?.Remove(holder) ?? false;
        }

        public Enumerator GetEnumerator()
        {
            // Yields holder ids only; the public holder is reported as PublicHolderId before the dictionary
            // keys.
            return new Enumerator(_public is not null, _private);
        }

        public struct Enumerator : IDisposable
        {
            private bool _publicPending;
            private readonly bool _hasPrivate;
            private Dictionary<int, IReadOnlyCollection<int>>.Enumerator _entries;

            internal Enumerator(bool hasPublic, Dictionary<int, IReadOnlyCollection<int>> entries)
            {
                _publicPending = hasPublic;
                _hasPrivate = entries is not null;
                _entries = entries?.GetEnumerator() ?? default;
                Current = 0;
            }

            public int Current { get; private set; }

            public bool MoveNext()
            {
                if (_publicPending)
                {
                    _publicPending = false;
                    Current = PublicHolderId;
                    return true;
                }

                if (!_hasPrivate || !_entries.MoveNext())
                {
                    return false;
                }

                Current = _entries.Current.Key;
                return true;
            }

            public void Dispose()
            {
                _entries.Dispose();
            }
        }
    }
}
