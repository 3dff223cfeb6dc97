/*
 * Describes a change to one document by id. Its holder and token arrays have no initializer, so
 * they stay null unless set.
 */
namespace Cyriren.SearchEngine.Api;

public class DocumentPatch
{
    public Guid Id { get; set; }
    public Guid[] Holders { get; set; }
    public Guid[] AddedHolders { get; set; }
    public Guid[] RemovedHolders { get; set; }
    public TokenPatch[] Tokens { get; set; }
}
