/*
 * Finished definition of one named token for a document type. It carries display metadata, the
 * main value type, the default sort field and direction, and variables. BuildTokens turns an
 * object document into tokens, and GetKnownTokens returns the known tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace Cyriren.SearchEngine
{
    public interface ITokenDefinition
    {
        string DocumentType { get; }
        string Name { get; }
        string DisplayName { get; }
        ValueType MainValueType { get; }
        IEnumerable<IToken> BuildTokens(object document);
        IList<IToken> GetKnownTokens();

        TokenSortField DefaultSortingField { get; }
        SortDirection DefaultSortDirection { get; }
        VariableDefinitionList Variables { get; }        
    }
}
