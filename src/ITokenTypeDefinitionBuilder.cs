using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
    public interface ITokenTypeDefinitionBuilder<DOCUMENT>
    {
        ITokenTypeDefinitionBuilder<DOCUMENT> DisplayName(string displayName);
        /// <summary>
        /// Single value per document; Values gives several.
        /// </summary>
        ITokenDefinitionBuilder<T, DOCUMENT> Value<T>(Func<DOCUMENT, T> getValueDelegate);
        ITokenDefinitionBuilder<T, DOCUMENT> Values<T>(Func<DOCUMENT, IEnumerable<T>> getValuesDelegate);

        /// <summary>
        /// Execution semantics: having a value also implies restricted visibility to the same holders as the value has.
        /// </summary>
        ITokenDefinitionBuilder<T, DOCUMENT> ValueWithHolders<T>(Func<DOCUMENT, ValueWithHolders<T>> getValueDelegate);

        /// <summary>
        /// Execution semantics: having a value also implies restricted visibility to the same holders as the value has.
        /// </summary>
        ITokenDefinitionBuilder<T, DOCUMENT> ValuesWithHolders<T>(Func<DOCUMENT, IEnumerable<ValueWithHolders<T>>> getValuesDelegate);
    }
}
