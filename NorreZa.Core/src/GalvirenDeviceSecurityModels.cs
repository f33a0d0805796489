/*
 * Immutable, value-compared records holding a device's public-key enrollment and a challenge
 * issued to it.
 */
using System;

namespace NorreZa.Core;

public sealed record GalvirenDeviceEnrollmentRegistration(
    string UpdaterDeviceId,
    string PublicKeySpkiBase64,
    string KeyProvider);

/// <summary>
/// ExpiresAt is a DateTimeOffset, so it compares as an absolute instant across time zones.
/// </summary>
public sealed record GalvirenDeviceChallenge(
    string UpdaterDeviceId,
    Guid ChallengeId,
    string Challenge,
    DateTimeOffset ExpiresAt);
