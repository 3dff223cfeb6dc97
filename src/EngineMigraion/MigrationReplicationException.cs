namespace Cyriren.SearchEngine.EngineMigraion;

/// <summary>
/// Der synchrone Primärpfad wurde abgeschlossen, die nachgelagerte Legacy-Replikation
/// wurde jedoch nach einer Störung deaktiviert.
/// </summary>
public sealed class MigrationReplicationException : InvalidOperationException
{
    public MigrationReplicationException(MigrationFailure failure, bool primaryWriteCompleted = false)
        : base($"Legacy replication stopped at {failure.Operation} on '{failure.IndexName}'.", failure.Error)
    {
        Failure = failure;
        PrimaryWriteCompleted = primaryWriteCompleted;
    }

    /// <summary>
    /// Replikationsstörung.
    /// </summary>
    public MigrationFailure Failure { get; }

    /// <summary>
    /// true, wenn die Primärinstanz bereits die Änderung angewendet hatte.
    /// </summary>
    public bool PrimaryWriteCompleted { get; }
}
