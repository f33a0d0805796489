namespace NorreZa.Core;

/// <summary>
/// Persisted state of a pending activation transaction.
/// </summary>
public sealed record PendingActivationTransaction(
    string InstallationId,
    string LicenseId,
    Guid RequestId,
    DateTimeOffset ReservationExpiresAt,
    PendingActivationState State,
    DateTimeOffset UpdatedAt)
{
    /// <summary>
    /// Only WriteVerified needs a commit; every other state, including any added later, reports
    /// false.
    /// </summary>
    public bool RequiresCommit => State is PendingActivationState.WriteVerified;

    /// <summary>
    /// This record keeps nothing for the reservation's third argument, so it gets an empty string;
    /// the other fields pass through.
    /// </summary>
    public ActivationReservation ToReservation() =>
        new ActivationReservation(InstallationId, LicenseId, string.Empty, RequestId, ReservationExpiresAt);
}

/// <summary>
/// Describes where GALVIREN_DATA and GALVIREN_PROVISION partitions live inside a standard GALVIREN
/// appliance image, using MBR partition entries.
/// </summary>
public sealed record GalvirenImageLayout(
    long ImageSize,
    MbrPartitionEntry GalvirenDataPartition,
    MbrPartitionEntry ProvisionPartition);
