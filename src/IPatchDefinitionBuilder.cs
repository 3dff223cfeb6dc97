/*
 * Internal fluent builder for a patch type, shaped like the document builder but without holders
 * or components. Build fills a PatchDefinition.
 */
using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
    internal interface IPatchDefinitionBuilder<PATCH> : ITokenDefinitionsBuilder<PATCH>
    {
        /// <summary>
        /// The delegate yields the id of the document the patch applies to.
        /// </summary>
        IPatchDefinitionBuilder<PATCH> Id(Func<PATCH, Guid> getDocumentIdDelegate);
        IPatchDefinitionBuilder<PATCH> Tokens(Func<ITokenDefinitionsBuilder<PATCH>, IEnumerable<ITokenDefinitionBuilder<PATCH>>> buildTokens);
        IPatchDefinitionBuilder<PATCH> Tokens(IEnumerable<TokenDefinition<PATCH>> tokenDefinitions);

        void Build(PatchDefinition<PATCH> definition);
    } 
}
