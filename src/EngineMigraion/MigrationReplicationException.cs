namespace Cyriren.SearchEngine.EngineMigraion;

/// <summary>
/// Der synchrone Primärpfad wurde abgeschlossen, die nachgelagerte Legacy-Replikation
/// wurde jedoch nach einer Störung deaktiviert.
/// </summary>
public sealed class MigrationReplicationException : InvalidOperationException
{
    /// <summary>
    /// Replikationsstörung.
    /// </summary>
    public MigrationFailure Failure { get; }

    /// <summary>
    /// true, wenn die Primärinstanz bereits die Änderung angewendet hatte.
    /// </summary>
    public bool PrimaryWriteCompleted { get; }
}
