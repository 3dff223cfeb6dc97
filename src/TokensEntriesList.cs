/*
 * Read-only list of token entries paired with the token definition they belong to.
 */
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
    public class TokensEntriesList : IReadOnlyList<ITokenEntry>
    {
        private readonly List<ITokenEntry> _items;

        internal TokensEntriesList(List<ITokenEntry> items, ITokenDefinition definition)
        {
            // A null list becomes empty; otherwise the given list is kept by reference, so later
            // changes to it show through.
            _items = items ?? new List<ITokenEntry>();
            TokenDefinition = definition;
        }

        public ITokenDefinition TokenDefinition { get; }
        public ITokenEntry this[int index] { get { return _items[index]; } }
        public int Count => _items.Count;

        public IEnumerator<ITokenEntry> GetEnumerator()
        {
            return _items.GetEnumerator();
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
