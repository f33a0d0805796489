/*
 * Immutable records for an updater account's session, its installations and an activation
 * reservation, which can build a ProvisioningEnvelope from its own fields.
 */
namespace NorreZa.Core;
/// <summary>Az updater fiók aktuális munkamenete.</summary>
public sealed record UpdaterSession(
    string SessionToken,
    DateTimeOffset SessionExpiresAt,
    string UpdaterDeviceId,
    string EntitlementId,
    string LicenseId,
    string LicenseeName,
    DateTimeOffset UpdatesUntil,
    string ReleaseChannel,
    Uri ReleaseUrl,
    Uri AccountUrl);
public sealed record UpdaterInstallation(string InstallationId, string Status, DateTimeOffset ActivatedAt, DateTimeOffset LastSeenAt)
{
    /// <summary>
    /// LastSeenAt is shown in local time with the short "g" pattern, so the text depends on the
    /// machine's time zone and current culture.
    /// </summary>
    public string DisplayName => $"{InstallationId} – {Status} – utoljára: {LastSeenAt.LocalDateTime:g}";
}
public sealed record ActivationReservation(string InstallationId, string LicenseId, string LicenseCertificate, Guid RequestId, DateTimeOffset ReservationExpiresAt)
{
    /// <summary>
    /// Only the installation id, certificate and request id go into the envelope; LicenseId and
    /// ReservationExpiresAt are left out.
    /// </summary>
    public ProvisioningEnvelope Envelope() => new(InstallationId, LicenseCertificate, RequestId);
}
