/*
 * Checks a parsed GPT partition table against the single-system device layout and turns it into a
 * typed record. Inspect is the entry point. It requires each of the five fixed partition names
 * exactly once, then checks type GUIDs, the Windows attribute bits on the two private partitions
 * and minimum sizes. It also rejects any SYSTEM_A or SYSTEM_B partition. Type GUIDs and slot names
 * come from GalvirenGptAbLayout, and GalvirenGptSingleSystemUpdatePlan.Create builds its plan from
 * a validated layout, always targeting its System partition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorreZa.Core;

/// <summary>Galviren gyári single-system aktív/vészhelyi boot terve.</summary>
public sealed record GalvirenGptSingleSystemUpdatePlan(
    GptPartitionEntry TargetPartition,
    string NormalBootEntry,
    string DebuggerBootEntry)
{
    /// <summary>A single-system kiadásban sosincs inaktív SYSTEM_A/SYSTEM_B cél.</summary>
    public static GalvirenGptSingleSystemUpdatePlan Create(GalvirenGptSingleSystemLayout layout) =>
        new(layout.System, "galviren", "galviren-debugger");
}

/// <summary>A következő eszköztelepítési GPT egyetlen verziós rendszerpartíciója.</summary>
public sealed record GalvirenGptSingleSystemLayout(
    GptPartitionEntry BiosBoot,
    GptPartitionEntry Boot,
    GptPartitionEntry System,
    GptPartitionEntry Data,
    GptPartitionEntry Provision)
{
    /// <summary>
    /// Inspect matches these names ordinally, so case or spelling variants count as missing rather
    /// than matching.
    /// </summary>
    public const string BiosName = "GALVIREN_BIOS";
    public const string BootName = "GALVIREN_BOOT";
    public const string SystemName = "GALVIREN_SYSTEM";
    public const string DataName = "GALVIREN_DATA";
    public const string ProvisionName = "GALVIREN_PROVISION";

    /// <summary>
    /// Reused from GalvirenGptAbLayout so both layouts validate against the same type GUIDs.
    /// </summary>
    public static readonly Guid BiosBootType = GalvirenGptAbLayout.BiosBootType;
    public static readonly Guid EfiSystemType = GalvirenGptAbLayout.EfiSystemType;
    public static readonly Guid LinuxFilesystemType = GalvirenGptAbLayout.LinuxFilesystemType;
    public static readonly Guid MicrosoftBasicDataType = GalvirenGptAbLayout.MicrosoftBasicDataType;

    /// <summary>
    /// In a GPT attribute field, bit 62 marks a basic data partition hidden and bit 63 suppresses
    /// its default drive letter.
    /// </summary>
    public const ulong WindowsHiddenMask = 1UL << 62;
    public const ulong WindowsNoDefaultDriveLetterMask =
        1UL << 63;

    /// <summary>
    /// Both bits must be set. For example, attributes of only 1UL &lt;&lt; 62 AND to 1UL &lt;&lt;
    /// 62, which is not equal to this mask, so the partition fails.
    /// </summary>
    public const ulong RequiredPrivateAttributes =
        WindowsHiddenMask | WindowsNoDefaultDriveLetterMask;

    /// <summary>Validál egy GPT-képet.</summary>
    public static GalvirenGptSingleSystemLayout Inspect(GptPartitionTable table)
    {
        // Throws if a name has zero matches or more than one, so duplicates are rejected rather
        // than picking the first.
        GptPartitionEntry One(IReadOnlyList<GptPartitionEntry> entries, string name)
        {
            GptPartitionEntry[] matches = entries.Where(partition =>
                    string.Equals(partition.Name, name, StringComparison.Ordinal)).ToArray();
            return matches.Length switch
            {
                1 => matches[0],
                0 => throw new InvalidDataException(
                    $"A GPT lemezből hiányzik a kötelező {name} partíció."),
                _ => throw new InvalidDataException(
                    $"A GPT lemez több {name} partíciót tartalmaz."),
            };
        }

        // The arguments run in order, so on an empty table the GALVIREN_BIOS error is the one
        // reported.
        var layout = new GalvirenGptSingleSystemLayout(
            One(table.Partitions, BiosName),
            One(table.Partitions, BootName),
            One(table.Partitions, SystemName),
            One(table.Partitions, DataName),
            One(table.Partitions, ProvisionName));

        // Type checks run in a fixed order, and only the first mismatch is reported.
        if (layout.BiosBoot.TypeGuid != BiosBootType) {
            throw new InvalidDataException("A GALVIREN_BIOS partíció típusa nem BIOS Boot GPT típus.");
        }

        if (layout.Boot.TypeGuid != EfiSystemType) {
            throw new InvalidDataException("A GALVIREN_BOOT partíció típusa nem EFI System Partition.");
        }

        if (layout.System.TypeGuid != LinuxFilesystemType) {
            throw new InvalidDataException(
                "A GALVIREN_SYSTEM partíció típusa nem Linux filesystem GPT típus.");
        }

        // Data and Provision share one message, so it does not say which of them failed.
        if (layout.Data.TypeGuid != MicrosoftBasicDataType ||
                layout.Provision.TypeGuid != MicrosoftBasicDataType) {
            throw new InvalidDataException("A Galviren privát GPT partíciók típusa nem Basic Data.");
        }

        if (!layout.DataIsWindowsHidden || !layout.ProvisionIsWindowsHidden) {
            throw new InvalidDataException(
                "A Galviren privát GPT partíciókról hiányzik a hidden/no-default-drive-letter attribútum.");
        }

        // The minimum is 64 KiB, or 65536 bytes.
        if (layout.Provision.LengthBytes < 64L * 1024) {
            throw new InvalidDataException(
                "A GALVIREN_PROVISION vault túl kicsi a provisioning envelope számára.");
        }

        // The long literal keeps 2 GiB (2147483648 bytes) from overflowing int arithmetic.
        if (layout.System.LengthBytes < 2L * 1024 * 1024 * 1024) {
            throw new InvalidDataException(
                "A GALVIREN_SYSTEM partíció túl kicsi a támogatott single-system kiadáshoz.");
        }

        // Names are compared exactly, so an alternate-slot partition is rejected here even when
        // GALVIREN_SYSTEM itself passed every check above.
        if (table.Partitions.Any(partition =>
                string.Equals(partition.Name, GalvirenGptAbLayout.SystemAName, StringComparison.Ordinal) ||
                string.Equals(partition.Name, GalvirenGptAbLayout.SystemBName, StringComparison.Ordinal))) {
            throw new InvalidDataException(
                "A single-system GPT kiosztás nem tartalmazhat SYSTEM_A/SYSTEM_B partíciót.");
        }

        // The layout is returned only after every check passes; every rejection above is an
        // InvalidDataException.
        return layout;
    }

    /// <summary>Windows csak a létrehozáshoz használt stabil hidden mintát adja ki.</summary>
    public bool DataIsWindowsHidden =>
        (Data.Attributes & RequiredPrivateAttributes) == RequiredPrivateAttributes;

    /// <summary>
    /// Other attribute bits may also be set; only the two required bits are tested.
    /// </summary>
    public bool ProvisionIsWindowsHidden =>
        (Provision.Attributes & RequiredPrivateAttributes) == RequiredPrivateAttributes;
}
