namespace NorreZa.Core;

/// <summary>
/// License details of one installation.
/// </summary>
public sealed record InstalledGalvirenLicense(
    string InstallationId,
    string LicenseId,
    string LicenseeName,
    string LicenseCertificate
);
