/*
 * Holds the result of an index maintenance pass: index counters taken before and after, tokens
 * removed, whether a repack ran, and elapsed seconds.
 */
namespace Cyriren.SearchEngine.Api;


public sealed record MaintenanceState(
 long Documents,
 long DocumentIdSlots,
 long PendingDocuments,
 long PendingBytes,
 long PendingAccessDocuments,
 long PendingAccessBytes,
 bool TermsReady,
 bool AccessReady);

/// <summary>
/// Every parameter has a default, so an unsupported result needs no arguments.
/// </summary>
public sealed record MaintainResponse(
 bool Supported = false,
 string? IndexName = null,
 MaintenanceState? Before = null,
 MaintenanceState? After = null,
 long RemovedTokens = 0,
 bool Repacked = false,
 double Seconds = 0);
