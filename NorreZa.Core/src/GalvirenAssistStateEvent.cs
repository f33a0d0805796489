namespace NorreZa.Core;

/// <summary>
/// Immutable state event with a code, severity, category, timestamp, description
/// and an optional <see cref="TechnicalDetail"/>.
/// </summary>
public sealed record GalvirenAssistStateEvent(
    string Code,
    GalvirenAssistStateSeverity Severity,
    GalvirenAssistStateCategory Category,
    DateTimeOffset Timestamp,
    string Description,
    string? TechnicalDetail = null)
{
}
