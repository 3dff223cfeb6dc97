/*
 * Builder for a whole index. Documents are added as finished definitions or through a nested
 * builder, then Build fills a SearchIndexDefinition.
 */
namespace Cyriren.SearchEngine
{
    public interface ISearchIndexDefinitionBuilder
    {
        DocumentDefinitionBuilder<DOCUMENT, ISearchIndexDefinitionBuilder> Document<DOCUMENT>();
        ISearchIndexDefinitionBuilder Document<DOCUMENT>(DocumentDefinition<DOCUMENT> documentDefinition);

        void Build(SearchIndexDefinition definition);
    }
}
