using System.Text.Json;

namespace Cyriren.SearchEngine.EngineMigraion;
using Cyriren.SearchEngine.Api;

/// <summary>
/// Stellt eine schreibende Primäre sowie eine historisch kompatible Legacy-Instanz dar.
/// Die Legacy-Instanz wird nach dem erfolgreichen Abschluss der synchronen Primärsuche
/// eventual replay: Änderungen werden in acceptance-Reihenfolge serialisiert.
/// </summary>
public sealed class MigrationProvider : SearchEngineProvider, ISearchEngine, IAsyncDisposable
{
    /// <summary>
    /// Every ISearchEngine member, the statistics and the completion task all come from this one
    /// engine, so what callers see always matches the replication state.
    /// </summary>
    private readonly MigrationEngine _engine;

    /// <summary>
    /// Erstellt einen neuen Migrationsprovider.
    /// </summary>
    /// <param name="primary">Neuer Provider, der Reads und Writes erhält.</param>
    /// <param name="legacy">Alter Provider, der asynchron Writes erhält.</param>
    /// <param name="options">Migrationsoptionen.</param>
    public MigrationProvider(
        SearchEngineProvider primary,
        SearchEngineProvider legacy,
        MigrationProviderOptions? options = null)
        : this(Create(
            primary,
            legacy,
            options),
            primary.Options)
    {
    }

    /// <summary>
    /// Erstellt einen Migrationsprovider aus bereits erstellten Engines.
    /// </summary>
    /// <param name="primary">Primärer Engine.</param>
    /// <param name="legacy">Legacy-Engine.</param>
    /// <param name="options">Migrationsoptionen.</param>
    /// <param name="indexOptions">Lebenszyklus-Optionen für Katalog und Dokumentenstatistik.</param>
    public MigrationProvider(
        ISearchEngine primary,
        ISearchEngine legacy,
        MigrationProviderOptions? options = null,
        ISearchEngineOptions? indexOptions = null)
        : this(
            new MigrationEngine(primary, legacy, options ?? new MigrationProviderOptions()),
            indexOptions ?? new SearchEngineOptions())
    {
    }

    /// <summary>
    /// Both public constructors end here; the base factory always returns this one engine, so the
    /// base provider and the forwarding members below share a single instance and its background
    /// queue.
    /// </summary>
    private MigrationProvider(MigrationEngine engine, ISearchEngineOptions options)
        : base(
            () => engine,
            options)
    {
        // The field keeps the concrete type because the statistics, completion, drain and dispose
        // members need more than the base factory exposes.
        _engine = engine;
    }

    private static MigrationEngine Create(
        SearchEngineProvider primary,
        SearchEngineProvider legacy,
        MigrationProviderOptions? options)
    {
        // Both providers are checked before the reference comparison, so a null argument raises
        // ArgumentNullException, not ArgumentException.
        ArgumentNullException.ThrowIfNull(primary);
        ArgumentNullException.ThrowIfNull(legacy);

        // The same provider instance would make every write land twice on one backend, once
        // directly and once through the background replay, so identical primary and legacy
        // instances are refused.
        if (ReferenceEquals(primary, legacy))
        {
            throw new ArgumentException(
                "Primary and legacy providers must be different.");
        }

        // Only the CreateEngine method groups are passed, so the engines are built by the
        // migration engine and not here.
        return new MigrationEngine(
            primary.CreateEngine,
            legacy.CreateEngine,
            options ?? new MigrationProviderOptions()
        );
    }

    /// <inheritdoc/>
    public Task<CreateIndexResponse> CreateIndex(
        CreateIndexRequest r,
        CancellationToken ct = default)
        => _engine.CreateIndex(r, ct);

    /// <inheritdoc/>
    public Task<DropIndexResponse> DropIndex(
        DropIndexRequest r,
        CancellationToken ct = default)
        => _engine.DropIndex(r, ct);

    /// <inheritdoc/>
    public Task<GetIndexStateResponse> GetIndexState(
        GetIndexStateRequest r,
        CancellationToken ct = default)
        => _engine.GetIndexState(r, ct);

    /// <inheritdoc/>
    public Task<PutDocumentsResponse> PutDocuments(
        PutDocumentsRequest r,
        CancellationToken ct = default)
        => _engine.PutDocuments(r, ct);

    /// <inheritdoc/>
    public Task<PatchDocumentsResponse> PatchDocuments(
        PatchDocumentsRequest r,
        CancellationToken ct = default)
        => _engine.PatchDocuments(r, ct);

    /// <inheritdoc/>
    public Task<DeleteDocumentResponse> DeleteDocument(
        DeleteDocumentRequest r,
        CancellationToken ct = default)
        => _engine.DeleteDocument(r, ct);

    /// <inheritdoc/>
    public Task<DeleteDocumentResponse> DeleteDocuments(
        DeleteDocumentsRequest r,
        CancellationToken ct = default)
        => _engine.DeleteDocuments(r, ct);

    /// <inheritdoc/>
    public Task<SearchDocumentsResponse> SearchDocuments(
        SearchDocumentsRequest r,
        CancellationToken ct = default)
        => _engine.SearchDocuments(r, ct);

    /// <inheritdoc/>
    public Task<LoadDocumentsResponse> LoadDocuments(
        LoadDocumentsRequest r,
        CancellationToken ct = default)
        => _engine.LoadDocuments(r, ct);

    /// <inheritdoc/>
    public Task<CountDocumentsResponse> CountDocuments(
        CountDocumentsRequest r,
        CancellationToken ct = default)
        => _engine.CountDocuments(r, ct);

    /// <inheritdoc/>
    public Task<RankedSearchDocumentsResponse> RankedSearchDocuments(
        RankedSearchDocumentsRequest r,
        CancellationToken ct = default)
        => _engine.RankedSearchDocuments(r, ct);

    /// <inheritdoc/>
    public Task<TokensByNamesResponse> TokensByNames(
        TokensByNamesRequest r,
        CancellationToken ct = default)
        => _engine.TokensByNames(r, ct);

    /// <inheritdoc/>
    public Task<SearchTokensResponse> SearchTokens(
        SearchTokensRequest r,
        CancellationToken ct = default)
        => _engine.SearchTokens(r, ct);

    /// <inheritdoc/>
    public Task<WarmupWorkingSetResponse> WarmupWorkingSet(
        WarmupWorkingSetRequest r,
        CancellationToken ct = default)
        => _engine.WarmupWorkingSet(r, ct);

    /// <inheritdoc/>
    public Task<MaintainResponse> Maintain(
        MaintainRequest r,
        CancellationToken ct = default)
        => _engine.Maintain(r, ct);

    /// <summary>
    /// Gibt den tatsächlichen synchronen Lese-/Schreibpfad des Providers zurück.
    /// </summary>
    public ISearchEngine Engine => _engine;

    /// <summary>
    /// Gibt den letzten bekannten asynchronen Replikationsstatus zurück.
    /// </summary>
    public MigrationProviderStatistics Statistics => _engine.Statistics;

    /// <summary>
    /// Gibt die Verarbeitungs-Task der asynchronen Replikation zurück.
    /// </summary>
    public Task Completion => _engine.Completion;

    /// <summary>
    /// Wartet, bis alle bisher angenommenen asynchronen Migrationsbefehle abgeschlossen
    /// oder nach einer Replikationstörung durch Löschung verworfen wurden.
    /// </summary>
    /// <param name="cancellationToken">Abbruchtoken.</param>
    public Task DrainAsync(CancellationToken cancellationToken = default)
        => _engine.DrainAsync(cancellationToken);

    /// <inheritdoc/>
    public ValueTask DisposeAsync() => _engine.DisposeAsync();
}

/// <summary>
/// Erweiterungsmethoden zur Erstellung eines Migrationsproviders.
/// </summary>
public static class MigrationProviderExtensions
{
    /// <summary>
    /// Erstellt einen Provider, der synchron primär schreibt und liest, während eine
    /// historisch kompatible Legacy-Instanz asynchron Änderungen erhält.
    /// </summary>
    /// <param name="providers">Nicht verwendete Factory-Sammlung.</param>
    /// <param name="primary">Neuer Provider für Reads und Writes.</param>
    /// <param name="legacy">Alter Provider für asynchrone Writes.</param>
    /// <param name="options">Migrationsoptionen.</param>
    /// <returns>Neuer Migrationsprovider.</returns>
    public static MigrationProvider GetMigrationProvider(
        this SearchEngineProviders providers,
        SearchEngineProvider primary,
        SearchEngineProvider legacy,
        MigrationProviderOptions? options = null)
    {
        // The providers collection is only the receiver of the extension call; creation goes
        // straight through the public constructor, with the same argument checks.
        return new MigrationProvider(primary, legacy, options);
    }
}

/// <summary>
/// Optionen für das Migrations-Replay.
/// </summary>
public sealed record MigrationProviderOptions
{
    /// <summary>
    /// Maximale Anzahl an angenommenen, noch nicht in Legacy abgeschlossenen
    /// Änderungspaketen. Ist kein Wert angegeben, wird unbegrenzt gepuffert.
    /// </summary>
    public int? QueueCapacity { get; init; }

    /// <summary>
    /// Konservatives Bytelimit für angenommene bzw. nicht abgeschlossene Änderungspakete.
    /// Der Wert wird aus Dokument- und Tokenzahl geschätzt, nicht aus der vollständigen
    /// Objektgraphgröße. Ist kein Wert angegeben, besteht kein Bytelimit.
    /// </summary>
    public long? QueueBytes { get; init; }

    /// <summary>
    /// Lässt die Legacy-Provider nach der asynchronen Instanz geöffnet.
    /// </summary>
    public bool LeaveOpen { get; init; }

    /// <summary>
    /// Wird nach der ersten asynchronen Replikationsstörung aufgerufen.
    /// </summary>
    public Action<MigrationFailure>? Error { get; init; }

    internal void Validate()
    {
        // Both limits are optional: a null QueueCapacity or QueueBytes passes the pattern test and
        // means no bound. Set values must be at least 1 package and at least 1024 bytes, so a
        // capacity of 0 or a byte limit of 512 is rejected here.
        if (QueueCapacity is < 1 || QueueBytes is < 1024)
        {
            throw new ArgumentOutOfRangeException(nameof(MigrationProviderOptions));
        }
    }
}
