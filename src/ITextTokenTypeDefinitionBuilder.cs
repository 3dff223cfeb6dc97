/*
 * First step for a named text token: an optional display name, then Value supplies the text and
 * returns the text token builder.
 */
using System;

namespace Cyriren.SearchEngine
{
    public interface ITextTokenTypeDefinitionBuilder<DOCUMENT>
    {
        ITextTokenTypeDefinitionBuilder<DOCUMENT> DisplayName(string displayName);
        ITextTokenDefinitionBuilder<DOCUMENT> Value(Func<DOCUMENT, string> getTextDelegate);
    }
}
