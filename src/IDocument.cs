/*
 * Minimal shape of an indexed document: a Guid identifier, its holders and its tokens.
 */
using System;

namespace Cyriren.SearchEngine
{
    public interface IDocument
    {
        Guid Id { get; }
        HoldersList Holders { get; }
        TokensList Tokens { get; }
    }
}
