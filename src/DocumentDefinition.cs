/*
 * Base class for a typed document definition, read by the engine through the untyped
 * IDocumentDefinition interface; subclasses supply Build against a builder. Token definitions come
 * from three sources: the definition's own list, each component's list, and each patch definition,
 * with typed ones wrapped so they accept any object. An incoming object is classed as the document
 * type, a patch type or unknown, and the id lookup follows that class, sending patches to the
 * first patch definition that claims them.
 */
using System.Linq.Expressions;
using System.Reflection;

namespace Cyriren.SearchEngine;

public abstract class DocumentDefinition<DOCUMENT> : IDocumentDefinition
{
    internal readonly List<IComponentDefinition<DOCUMENT>> ComponentDefinitions = new List<IComponentDefinition<DOCUMENT>>();
    internal readonly List<IPatchDefinition> PatchDefinitions = new List<IPatchDefinition>();

    /// <summary>
    /// Defaults to a delegate that throws NotImplementedException, so id lookup fails until a real
    /// delegate is assigned; the null check in GetDocumentId matters only if it is set to null.
    /// </summary>
    internal Func<DOCUMENT,Guid> GetDocumentId { get; set; } = x => throw new NotImplementedException();
    internal Func<DOCUMENT,IEnumerable<Guid>> GetDocumentHolders { get; set; }  //необязательный получатель списка овнеров документа

    internal List<TokenDefinition<DOCUMENT>> TokenDefinitions { get; } = new List<TokenDefinition<DOCUMENT>>();
    internal bool IsBuilded { get; set; }

    public abstract void Build(IDocumentDefinitionBuilder<DOCUMENT> builder);

    IEnumerable<ITokenDefinition> IDocumentDefinition.BuildTokenDefinitions()
    {
        // A copy, so component token definitions are not added to TokenDefinitions on each call.
        List<TokenDefinition<DOCUMENT>> tokenDefinitions = new List<TokenDefinition<DOCUMENT>>(TokenDefinitions);

        // Component definitions are added after the definition's own ones, so own tokens come
        // first; a component that returns null adds nothing.
        foreach (IComponentDefinition<DOCUMENT> component in ComponentDefinitions)
        {
            IList<TokenDefinition<DOCUMENT>> componentTokenDefinitions = component.BuildTokenDefinitions();
            if (componentTokenDefinitions != null) tokenDefinitions.AddRange(componentTokenDefinitions);
        }

        List<ITokenDefinition> result = new List<ITokenDefinition>();

        //маппим результат из TokenDefinition<DOCUMENT> в ITokenDefinition

        foreach (TokenDefinition<DOCUMENT> definition in tokenDefinitions)
        {
            result.Add(new TokenDefinitionWrapper(definition));
        }

        //добавляем определения токенов из патчей

        foreach (IPatchDefinition patchDefinition in PatchDefinitions)
        {
            IEnumerable<ITokenDefinition> definitions = patchDefinition.BuildTokenDefinitions();
            result.AddRange(definitions);
        }

        return result;
    }
    IEnumerable<Guid> IDocumentDefinition.GetDocumentHolders(object document)
    {
        // Returns null both when the object is not the document type and when no holders delegate
        // was set.
        return document is DOCUMENT doc ? GetDocumentHolders?.Invoke(doc) : null;
    }
    Guid IDocumentDefinition.GetDocumentId(object document)
    {
        DocumentType docType = ((IDocumentDefinition)this).GetDocumentType(document);
        if (docType == DocumentType.Unknown) throw new ArgumentException("Данный тип документа не поддерживается");

        if (docType == DocumentType.Patch)
        {
            // Order matters here: the first patch definition whose IsSupported accepts the object
            // supplies the id.
            foreach (IPatchDefinition patchDefinition in PatchDefinitions)
            {
                if (patchDefinition.IsSupported(document)) return patchDefinition.GetDocumentId(document);
            }

            throw new ArgumentException("Данный тип патча не поддерживается");
        }

        if (GetDocumentId == null) throw new Exception("Не указан делегат GetDocumentId для документа типа " + typeof(DOCUMENT).GetTypeInfo().FullName);
        return GetDocumentId((DOCUMENT)document);
    }
    DocumentType IDocumentDefinition.GetDocumentType(object document)
    {
        if (document == null) return DocumentType.Unknown;
        // The document type is tested before any patch type, so an object that matches both is
        // treated as a document, not a patch.
        if (document is DOCUMENT) return DocumentType.Document;

        foreach (IPatchDefinition patchDefinition in PatchDefinitions)
        {
            if (patchDefinition.IsSupported(document)) return DocumentType.Patch;
        }

        return DocumentType.Unknown;
    }

    /// <summary>
    /// Exposes a typed token definition as ITokenDefinition, forwarding every property to the
    /// source definition.
    /// </summary>
    private class TokenDefinitionWrapper : ITokenDefinition
    {
        private readonly TokenDefinition<DOCUMENT> _sourceDefinition;
        public TokenDefinitionWrapper(TokenDefinition<DOCUMENT> sourceDefinition)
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
            DOCUMENT doc;
            if (model is DOCUMENT)
            {
                doc = (DOCUMENT)model;
            }
            else
            {
                // An object of another type yields no tokens instead of a cast error, and a null
                // result from the source becomes an empty list.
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
