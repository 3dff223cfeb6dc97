namespace Cyriren.SearchEngine
{
    /// <summary>
    /// Classifies documents passed to the index: indexed documents, patches, or unknown.
    /// </summary>
    public enum DocumentType
    {
        /// <summary>
        /// Zero is the default, so an uninitialised value reads as Unknown.
        /// </summary>
        Unknown = 0,
        Document = 1,
        Patch = 2
    }
}
