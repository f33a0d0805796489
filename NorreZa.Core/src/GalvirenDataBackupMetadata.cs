/*
 * Immutable record locating a backed-up byte range: source offset, length, hash string, backup
 * path.
 */
using System.Security.Cryptography;

namespace NorreZa.Core;

public sealed record GalvirenDataBackupMetadata(
    long SourceOffset,
    long Length,
    string Sha256,
    string BackupPath);
