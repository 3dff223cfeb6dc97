namespace Cyriren.SearchEngine
{
    /// <summary>
    /// Defines how a document type is indexed and queried. 
    /// Implementations describe:
    /// - how to extract tokens (fields) from each document,
    /// - how to index nested components if needed,
    /// - how the index operates when building queries for that document type.
    /// This interface provides the mapping between raw document structures
    /// and searchable token definitions used in the index.
    /// </summary>
    public interface IDocumentSearchIndexConfiguration<DOCUMENT>
        where DOCUMENT : class
    {
        /// <summary>
        /// Called so the implementation can register identifiers, holders, tokens and components.
        /// </summary>
        public void Configure(IDocumentDefinitionBuilder<DOCUMENT> builder);
    }
}
