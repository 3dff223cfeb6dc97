/*
 * Checks documents, tokens and patches for the PublicInMemory engine, throwing ArgumentException
 * when a holder list names any Guid other than SearchEngine.PublicHolder. The public methods walk
 * their input and pass each holder list to one of two OnlyPublic overloads, which accept null
 * lists and the shared PublicHolderArray without looking inside.
 */
using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine.PublicInMemory
{
    using Cyriren.SearchEngine.Api;

    internal static class PublicAccessValidation
    {
        /// <summary>
        /// An empty holders sequence passes here, since OnlyPublic finds nothing to reject.
        /// </summary>
        public static void ModelDocument(IEnumerable<Guid> holders)
        {
            OnlyPublic(holders, "document.Holders");
        }

        /// <summary>
        /// Unlike ModelDocument, a token with an empty, non-null holder list counts as hidden and
        /// is refused, while a null list passes through OnlyPublic untouched.
        /// </summary>
        public static void ModelToken(IToken token)
        {
            if (token.Holders is { Count: 0 })
            {
                throw new ArgumentException($"PublicInMemory: token '{token.Name}' is hidden (empty HoldersList).", "token.Holders");
            }
            OnlyPublic(token.Holders, "token.Holders");
        }
        public static void Documents(IReadOnlyCollection<Document> documents)
        {
            foreach (var document in documents)
            {
                // Null or empty document holders throw before the per-holder check, so every
                // accepted document has at least one holder and OnlyPublic then requires each to
                // be public.
                if (document.Holders == null || document.Holders.Length <= 0)
                {
                    throw new ArgumentException($"PublicInMemory: document '{document.Id}' must have the public holder.", "document.Holders");
                }
                OnlyPublic(document.Holders, "document.Holders");
                foreach (var token in document.Tokens)
                {
                    if (token.Holders == null)
                    {
                        throw new ArgumentException("PublicInMemory: token holders cannot be null in the raw API.", "token.Holders");
                    }
                    OnlyPublic(token.Holders, "token.Holders");
                }
            }
        }
        public static void Patches(IReadOnlyCollection<DocumentPatch> patches)
        {
            foreach (var patch in patches)
            {
                // Null Holders and AddedHolders pass, since OnlyPublic returns on null.
                OnlyPublic(patch.Holders, "patch.Holders");
                OnlyPublic(patch.AddedHolders, "patch.AddedHolders");
                // Null or empty RemovedHolders pass; any entry, even the public holder, throws.
                if (patch.RemovedHolders != null && patch.RemovedHolders.Length > 0)
                {
                    throw new ArgumentException("PublicInMemory does not support removing document holders.", "patch.RemovedHolders");
                }
                // A null token list is treated as empty.
                foreach (var token in patch.Tokens ?? Array.Empty<TokenPatch>())
                {
                    if (token.Holders == null)
                    {
                        throw new ArgumentException("PublicInMemory: token holders cannot be null in the raw API.", "token.Holders");
                    }
                    OnlyPublic(token.Holders, "token.Holders");
                }
            }
        }
        private static void OnlyPublic(IEnumerable<Guid> holders, string parameter)
        {
            // The reference check lets the engine's own public array skip the loop; a different
            // array with the same contents is still checked element by element.
            if (holders == null || ReferenceEquals(holders, SearchEngine.PublicHolderArray)) { return; }
            foreach ( var holder in holders)
            {
                if(holder != SearchEngine.PublicHolder)
                {
                    throw new ArgumentException($"PublicInMemory does not accept non-public holder '{holder}'.", parameter);
                }
            }
        }
        /// <summary>
        /// Same rule for arrays; overload resolution picks this one for Guid[] arguments such as
        /// document.Holders.
        /// </summary>
        private static void OnlyPublic(Guid[] holders, string parameter)
        {
            if (holders == null || ReferenceEquals(holders, SearchEngine.PublicHolderArray)) { return; }
            foreach (var holder in holders)
            {
                if (holder != SearchEngine.PublicHolder)
                {
                    throw new ArgumentException($"PublicInMemory does not accept non-public holder '{holder}'.", parameter);
                }
            }
        }
    }
}
