namespace NorreZa.Core;

/// <summary>
/// Installations-Lizenzinformationen.
/// </summary>
public sealed record InstalledGalvirenLicense(
    string InstallationId,
    string LicenseId,
    string LicenseeName,
    string LicenseCertificate
);
