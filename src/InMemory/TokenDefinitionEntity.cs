/*
 * Holds one token definition: a process-wide unique Id, its lowercased name, a set of per-type
 * value indexes, and holder and public-id collections that are created on first access. Equality
 * and hashing use only Id, so two instances with the same name are still different tokens.
 */
namespace Cyriren.SearchEngine.InMemory{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Threading;

    internal class TokenDefinitionEntity
    {
        /// <summary>
        /// Shared by all instances; Interlocked.Increment gives each new instance a distinct Id,
        /// starting at 1.
        /// </summary>
        private static int _idCounter;

        public readonly int Id;
        public readonly string TokenName;

        private HoldersToEntityMap _holderTokenMap;
        private HashSet<int> _publicTokenIds;

        public readonly TermTokensBinaryIndex TermTokenIndex = new TermTokensBinaryIndex();
        public readonly TermTokensBinaryIndex StringValueTokensIndex = new TermTokensBinaryIndex();

        public readonly ValueTokensBinaryIndex<Guid> GuidValueTokensIndex = new ValueTokensBinaryIndex<Guid>();
        public readonly ValueTokensBinaryIndex<decimal> DecimalValueTokensIndex = new ValueTokensBinaryIndex<decimal>();
        public readonly ValueTokensBinaryIndex<long> NumberValueTokensIndex = new ValueTokensBinaryIndex<long>();
        public readonly ValueTokensBinaryIndex<DateTime> DateTimeValueTokensIndex = new ValueTokensBinaryIndex<DateTime>();

        public readonly Dictionary<long, int> ValueIdTokenIdMap = new Dictionary<long, int>();
        public readonly HashSet<int> NullValueTokens = new HashSet<int>();

        public TokenDefinitionEntity(string tokenName)
        {
            Id = Interlocked.Increment(ref _idCounter);
            // ToLower uses the current culture and throws on a null name.
            TokenName = tokenName.ToLower();
        }

        /// <summary>
        /// Created on first access and reused on every later access.
        /// </summary>
        public HoldersToEntityMap HolderTokenMap => _holderTokenMap ??= new HoldersToEntityMap();
        public HashSet<int> PublicTokenIds => _publicTokenIds ??= new HashSet<int>();

        public int UsageCount { get; set; }
        public int Statistic { get; set; }

        /// <summary>
        /// Matches Equals, which also compares only Id.
        /// </summary>
        public override int GetHashCode() => Id;

        public override bool Equals(object obj)
        {
            return obj is TokenDefinitionEntity other && Id == other.Id;
        }
    }
}
