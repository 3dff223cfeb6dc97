namespace Cyriren.SearchEngine.EngineMigraion;

/// <summary>
/// Beschreibt die erste Störung der asynchronen Legacy-Replikation.
/// </summary>
public sealed record MigrationFailure(
    MigrationFailureStage Stage,
    string Operation,
    string IndexName,
    long Sequence,
    Exception Error);

/// <summary>
/// Gibt eine Stichtagskopie des Migrationsstatus zurück.
/// </summary>
public sealed record MigrationProviderStatistics(
    long AcceptedCommands,
    long AppliedCommands,
    long PendingCommands,
    long EstimatedQueuedBytes,
    MigrationFailure? Failure,
    long SupersededCommands = 0L)
{
    /// <summary>
    /// Gibt true, wenn die Legacy-Replikation nach einer Störung deaktiviert wurde.
    /// </summary>
    public bool IsFaulted => Failure is not null;
}
