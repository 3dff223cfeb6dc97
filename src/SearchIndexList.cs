/*
 * Wraps a list of search indexes as a read-only list that can also be looked up by index name.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Cyriren.SearchEngine
{
    internal class SearchIndexList : IReadOnlyList<ISearchIndex>
    {
        private readonly List<ISearchIndex> _items;

        public SearchIndexList(List<ISearchIndex> items)
        {
            // The list is kept by reference, not copied, so later changes the caller makes to it
            // show through here.
            _items = items;
        }

        /// <summary>
        /// Names are compared ignoring case under invariant culture; the first match wins, and null
        /// comes back when none matches.
        /// </summary>
        public ISearchIndex this[string name] => _items.FirstOrDefault(x =>
            x.Name.Equals(name, System.StringComparison.InvariantCultureIgnoreCase));

        public ISearchIndex this[int index] => _items[index];
        public int Count => _items.Count;

        public IEnumerator<ISearchIndex> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
