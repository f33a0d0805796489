/*
 * Immutable record holding old and new GPT backup positions plus layout values.
 */
namespace NorreZa.Core;

public sealed record GptRelocationResult(
    ulong PreviousBackupLba,
    ulong BackupLba,
    ulong BackupEntriesLba,
    ulong LastUsableLba,
    uint ProtectiveMbrSectors);
