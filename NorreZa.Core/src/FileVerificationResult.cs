namespace NorreZa.Core;

/// <summary>
/// Outcome of a size and SHA-256 check; Sha256 is empty when the check stopped before hashing.
/// </summary>
public sealed record FileVerificationResult(bool Valid, string Message, string Sha256);
