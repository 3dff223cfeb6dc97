/*
 * Describes one patch type: its token definitions and the delegate giving the id that a document
 * definition reports for a patch. A document definition holds a list of these and calls
 * IsSupported to route an object to the first matching one, then asks it for the id or its token
 * definitions. Typed token definitions are wrapped so they accept any object.
 */
using System.Reflection;

namespace Cyriren.SearchEngine;

public class PatchDefinition<PATCH>: IPatchDefinition
{
    internal List<TokenDefinition<PATCH>> TokenDefinitions { get; } = new List<TokenDefinition<PATCH>>();


    /// <summary>
    /// Throws NotImplementedException until replaced; the null check in GetDocumentId matters only
    /// if it is set to null.
    /// </summary>
    internal Func<PATCH, Guid> GetDocumentId { get; set; } = x => throw new NotImplementedException();

    internal bool IsBuilded { get; set; }

    IEnumerable<ITokenDefinition> IPatchDefinition.BuildTokenDefinitions()
    {
        // Select is lazy, so each enumeration creates new wrappers and sees the list as it is at
        // that moment.
        return this.TokenDefinitions.Select(x => new TokenDefinitionWrapper(x));
    }
    public bool IsSupported(object patch)
    {
        // A null object never matches, while subtypes of PATCH do.
        return patch is PATCH;
    }
    Guid IPatchDefinition.GetDocumentId(object patch)
    {
        if (GetDocumentId == null)
        {
            throw new Exception("Не указан делегат GetDocumentId для патча типа " + typeof(PATCH).GetTypeInfo().FullName);
        }

        return GetDocumentId((PATCH)patch);
    }

    private class TokenDefinitionWrapper : ITokenDefinition
    {
        private readonly TokenDefinition<PATCH> _sourceDefinition;
        public TokenDefinitionWrapper(TokenDefinition<PATCH> sourceDefinition)
        {
            _sourceDefinition = sourceDefinition;
        }
        public string DocumentType => _sourceDefinition.DocumentType;
        public string Name => _sourceDefinition.Name;
        public string DisplayName => _sourceDefinition.DisplayName;
        public TokenSortField DefaultSortingField => _sourceDefinition.DefaultSortingField;
        public SortDirection DefaultSortDirection => _sourceDefinition.DefaultSortDirection;
        public VariableDefinitionList Variables => _sourceDefinition.Variables;
        public ValueType MainValueType => _sourceDefinition.MainValueType;
        public IEnumerable<IToken> BuildTokens(object model)
        {
            PATCH doc;
            // A model that is not a PATCH yields no tokens, and a null result from the source
            // becomes an empty list.
            if (model is PATCH)
            {
                doc = (PATCH)model;
            }
            else
            {
                return Array.Empty<IToken>();
            }

            return _sourceDefinition.BuildTokens(doc) ?? new List<IToken>();
        }
        public IList<IToken> GetKnownTokens()
        {
            return _sourceDefinition.GetKnownTokens();
        }
    }
}
