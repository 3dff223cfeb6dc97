/*
 * Internal contract for a component definition that turns its configuration into token definitions
 * over the given document type.
 */
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
    internal interface IComponentDefinition<DOCUMENT>
    {
        IList<TokenDefinition<DOCUMENT>> BuildTokenDefinitions();
    }
}
