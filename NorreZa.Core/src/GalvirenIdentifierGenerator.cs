/*
 * Creates random machine-local identifiers. Each is 16 cryptographically random bytes written as
 * 32 lowercase hex characters after a five-character prefix, 37 characters in total.
 */
using System.Security.Cryptography;

namespace NorreZa.Core;

/// <summary>Machine-local identifiers created by the updater.</summary>
public static class GalvirenIdentifierGenerator
{
    public static string NewInstallationId() => "SLI1-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
    public static string NewUpdaterDeviceId() => "UPD1-" + Convert.ToHexString(RandomNumberGenerator.GetBytes(16)).ToLowerInvariant();
}
