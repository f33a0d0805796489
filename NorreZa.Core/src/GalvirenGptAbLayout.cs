/*
 * Checks that a GPT partition table matches a fixed six-partition Galviren A/B layout, then offers
 * helpers for choosing slots. Inspect finds each required partition by exact name and needs
 * exactly one match for each. It then checks type GUIDs, the two attribute bits on the private
 * partitions, equal system slot sizes and a minimum provision size. The first failed check throws
 * InvalidDataException. The positional constructor checks none of this, so only a layout returned
 * by Inspect has passed these rules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NorreZa.Core;

/// <summary>
/// A GPT partíciók felismerése Galviren A/B rendszerré.
///
/// A natív updater csak az explicit GPT layoutot fogadja el.
/// </summary>
public sealed record GalvirenGptAbLayout(
    GptPartitionEntry BiosBoot,
    GptPartitionEntry Boot,
    GptPartitionEntry SystemA,
    GptPartitionEntry SystemB,
    GptPartitionEntry Data,
    GptPartitionEntry Provision)
{
    /// <summary>
    /// Names are matched with ordinal comparison, so a GPT partition name must match in exact case
    /// and spelling.
    /// </summary>
    public const string BiosName = "GALVIREN_BIOS";
    public const string BootName = "GALVIREN_BOOT";
    public const string SystemAName = "GALVIREN_SYSTEM_A";
    public const string SystemBName = "GALVIREN_SYSTEM_B";
    public const string DataName = "GALVIREN_DATA";
    public const string ProvisionName = "GALVIREN_PROVISION";

    /// <summary>BIOS Boot Partition.</summary>
    public static readonly Guid BiosBootType = Guid.Parse("21686148-6449-6E6F-744E-656564454649");

    /// <summary>EFI System Partition.</summary>
    public static readonly Guid EfiSystemType = Guid.Parse("C12A7328-F81F-11D2-BA4B-00A0C93EC93B");

    /// <summary>Linux filesystem partíció.</summary>
    public static readonly Guid LinuxFilesystemType = Guid.Parse("0FC63DAF-8483-4772-8E79-3D69D8477DE4");

    /// <summary>Microsoft Basic Data GPT típus.</summary>
    public static readonly Guid MicrosoftBasicDataType = Guid.Parse("EBD0A0A2-B9E5-4433-87C0-68B6B72699C7");

    public const ulong WindowsHiddenMask = 1UL << 62;
    public const ulong WindowsNoDefaultDriveLetterMask = 1UL << 63;
    /// <summary>
    /// Both bits must be set. Attributes with only bit 62 set give (attr &amp; mask) ==
    /// 1&lt;&lt;62, which is not equal to the mask, so the partition counts as not hidden.
    /// </summary>
    public const ulong RequiredPrivateAttributes = WindowsHiddenMask | WindowsNoDefaultDriveLetterMask;

    public bool DataIsWindowsHidden => (Data.Attributes & RequiredPrivateAttributes) == RequiredPrivateAttributes;
    public bool ProvisionIsWindowsHidden => (Provision.Attributes & RequiredPrivateAttributes) == RequiredPrivateAttributes;

    /// <summary>
    /// Any slot value other than A is treated as B, so InactiveSystem always returns the partition
    /// that ActiveSystem does not.
    /// </summary>
    public GptPartitionEntry ActiveSystem(GalvirenSystemSlot slot) => slot == GalvirenSystemSlot.A ? SystemA : SystemB;
    public GptPartitionEntry InactiveSystem(GalvirenSystemSlot slot) => slot == GalvirenSystemSlot.A ? SystemB : SystemA;

    /// <summary>
    /// Any slot other than A maps to "galviren-b".
    /// </summary>
    public string GrubEntryFor(GalvirenSystemSlot slot) => slot == GalvirenSystemSlot.A ? "galviren-a" : "galviren-b";

    /// <summary>
    /// All six name lookups run before any type or size check. A missing or duplicated partition is
    /// therefore reported before a wrong type.
    /// </summary>
    public static GalvirenGptAbLayout Inspect(GptPartitionTable table)
    {
        static GptPartitionEntry One(IReadOnlyList<GptPartitionEntry> entries, string name)
        {
            // ToArray keeps every match, so duplicates can be counted instead of stopping at the
            // first match.
            var matches = entries.Where(entry => string.Equals(entry.Name, name, StringComparison.Ordinal)).ToArray();
            return matches.Length switch
            {
                0 => throw new InvalidDataException($"A GPT lemezből hiányzik a kötelező {name} partíció."),
                1 => matches[0],
                _ => throw new InvalidDataException($"A GPT lemez több {name} partíciót tartalmaz.")
            };
        }

        // Lookups run in argument order, so when several partitions are missing, the error names
        // the first one in the order BIOS, BOOT, SYSTEM_A, SYSTEM_B, DATA, PROVISION.
        var layout = new GalvirenGptAbLayout(
            One(table.Partitions, BiosName),
            One(table.Partitions, BootName),
            One(table.Partitions, SystemAName),
            One(table.Partitions, SystemBName),
            One(table.Partitions, DataName),
            One(table.Partitions, ProvisionName));

        if (layout.BiosBoot.TypeGuid != BiosBootType)
        {
            throw new InvalidDataException("A GALVIREN_BIOS partíció típusa nem BIOS Boot GPT típus.");
        }

        if (layout.Boot.TypeGuid != EfiSystemType)
        {
            throw new InvalidDataException("A GALVIREN_BOOT partíció típusa nem EFI System Partition.");
        }

        if (layout.SystemA.TypeGuid != LinuxFilesystemType || layout.SystemB.TypeGuid != LinuxFilesystemType)
        {
            throw new InvalidDataException("A Galviren A/B rendszerpartíciók típusa nem Linux filesystem GPT típus.");
        }

        if (layout.Data.TypeGuid != MicrosoftBasicDataType || layout.Provision.TypeGuid != MicrosoftBasicDataType)
        {
            throw new InvalidDataException("A Galviren privát GPT partíciók típusa nem a prototípusban elvárt Basic Data típus.");
        }

        // Both private partitions must carry both bits. The check runs only after their type has
        // been confirmed as Basic Data.
        if (!layout.DataIsWindowsHidden || !layout.ProvisionIsWindowsHidden)
        {
            throw new InvalidDataException("A Galviren privát GPT partíciókról hiányzik a hidden/no-default-drive-letter attribútum.");
        }

        // The lengths must be exactly equal. A difference of a single byte rejects the disk.
        if (layout.SystemA.LengthBytes != layout.SystemB.LengthBytes)
        {
            throw new InvalidDataException("A SYSTEM_A és SYSTEM_B slot mérete eltér; atomi A/B frissítéshez azonos méret szükséges.");
        }

        // 64 * 1024 = 65536 bytes. A provision partition of 65535 bytes throws, and one of 65536
        // bytes passes.
        if (layout.Provision.LengthBytes < 64 * 1024)
        {
            throw new InvalidDataException("A GALVIREN_PROVISION vault túl kicsi a provisioning envelope számára.");
        }

        return layout;
    }
}
