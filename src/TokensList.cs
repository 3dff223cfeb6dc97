/*
 * Read-only view over a list of tokens with lookups by name that ignore case under the invariant
 * culture.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Cyriren.SearchEngine
{
    public class TokensList : IReadOnlyList<IToken>
    {
        private readonly List<IToken> _items;

        public TokensList(List<IToken> items)
        {
            _items = items;
        }

        /// <summary>
        /// Returns the first token whose name matches, or null when none does.
        /// </summary>
        public IToken GetSingleToken(string tokenName)
        {
            return _items.FirstOrDefault(x => x.Name.Equals(tokenName, StringComparison.InvariantCultureIgnoreCase));
        }

        public IReadOnlyList<IToken> GetTokensList(string tokenName)
        {
            // Builds a new list of the matches on each call, empty when nothing matches, so later
            // changes to the source list don't alter it.
            return new ReadOnlyCollection<IToken>(_items.Where(x => x.Name.Equals(tokenName, StringComparison.InvariantCultureIgnoreCase)).ToList());
        }

        public IToken this[int index] { get { return _items[index]; } }

        public int Count => _items.Count;

        public IEnumerator<IToken> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _items.GetEnumerator();
        }
    }
}
