namespace NorreZa.Core;

/// <summary>Immutable aggregated state with its active events.</summary>
public sealed record GalvirenAssistStateSnapshot(
    GalvirenAssistStateSeverity Severity,
    string Description,
    IReadOnlyList<GalvirenAssistStateEvent> ActiveEvents,
    DateTimeOffset Timestamp)
{
}
