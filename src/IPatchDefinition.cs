/*
 * Internal, non-generic view of a patch definition: token definitions, a check for whether a patch
 * object is supported, and its target document id.
 */
using System;
using System.Collections.Generic;

namespace Cyriren.SearchEngine
{
    internal interface IPatchDefinition
    {
        IEnumerable<ITokenDefinition> BuildTokenDefinitions();
        bool IsSupported(object patch);
        Guid GetDocumentId(object patch);
    }
}
