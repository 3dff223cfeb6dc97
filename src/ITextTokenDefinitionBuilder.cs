using System;

namespace Cyriren.SearchEngine
{
    /// <summary>
    /// Text tokens may be visible to fewer holders than their document.
    /// </summary>
    public interface ITextTokenDefinitionBuilder<DOCUMENT>
        : ITokenDefinitionBuilder<DOCUMENT>
    {
        /// <summary>
        /// Holders set here limit who can match this text.
        /// </summary>
        ITextTokenDefinitionBuilder<DOCUMENT> Holders(Func<DOCUMENT, HoldersList> getHoldersDelegate);
      
        /// <summary>
        /// Sets a custom display name for this token that will be used in UI or admin tools.
        /// If not specified, the token name will be used as the display name.
        /// </summary>
        ITextTokenDefinitionBuilder<DOCUMENT> DisplayName(string displayName);
    }
}
