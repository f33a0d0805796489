/*
 * Keeps a JSON list of in-flight activation transactions in a per-user local file. Load reads the
 * file, drops entries that fail the structural check and sorts the rest by UpdatedAt. Upsert and
 * Remove each reload the whole list through Load, change it in memory and write it all back
 * through SaveAtomic. Because of this, entries that fail the check also disappear from the file on
 * the next write. Unparsable JSON is renamed aside and treated as an empty list.
 */
using System.Text.Json;

namespace NorreZa.Core;

/// <summary>Machine-bound store for in-flight online activation reservations.</summary>
public static class PendingActivationStore
{
    public static string DefaultPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "NorreZa",
        "pending-activations.json");

    public static IReadOnlyList<PendingActivationTransaction> Load(string? path = null)
    {
        var target = path ?? DefaultPath;
        // A missing file is a normal empty state, not an error.
        if (!File.Exists(target)) return [];
        try
        {
            var raw = File.ReadAllText(target);
            var values = JsonSerializer.Deserialize<List<PendingActivationTransaction>>(raw, JsonOptions) ?? [];
            return values.Where(IsStructurallyValid).OrderBy(item => item.UpdatedAt).ToArray();
        }
        catch (JsonException)
        {
            // Renaming the corrupt file keeps it for inspection and lets the next save start a
            // fresh list.
            QuarantineCorruptFile(target);
            return [];
        }
    }

    public static void Upsert(PendingActivationTransaction transaction, string? path = null)
    {
        if (!IsStructurallyValid(transaction))
            throw new InvalidDataException("Az aktiválási tranzakció adatai érvénytelenek.");
        var target = path ?? DefaultPath;
        // Every stored entry with the same RequestId is replaced, so a request keeps one current
        // entry after any upsert.
        var values = Load(target)
            .Where(item => item.RequestId != transaction.RequestId)
            .Append(transaction)
            .OrderBy(item => item.UpdatedAt)
            .ToArray();
        SaveAtomic(target, values);
    }

    public static void Remove(Guid requestId, string? path = null)
    {
        var target = path ?? DefaultPath;
        var values = Load(target).Where(item => item.RequestId != requestId).ToArray();
        if (values.Length == 0)
        {
            // When the last entry is removed, the file is deleted rather than left holding an
            // empty array.
            if (File.Exists(target)) File.Delete(target);
            return;
        }
        SaveAtomic(target, values);
    }

    private static bool IsStructurallyValid(PendingActivationTransaction transaction) =>
        transaction.RequestId != Guid.Empty &&
        transaction.InstallationId.StartsWith("SLI1-", StringComparison.Ordinal) &&
        transaction.InstallationId.Length == 37 &&
        !string.IsNullOrWhiteSpace(transaction.LicenseId) &&
        transaction.ReservationExpiresAt > DateTimeOffset.UnixEpoch &&
        transaction.UpdatedAt > DateTimeOffset.UnixEpoch;

    private static void SaveAtomic(string target, IReadOnlyList<PendingActivationTransaction> transactions)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(target) ?? throw new InvalidOperationException("Az aktiválási napló útvonala érvénytelen."));
        var temp = target + ".new";
        // The full list goes to a side file first and then replaces the target in one move, so an
        // interrupted write leaves the previous list in place.
        File.WriteAllText(temp, JsonSerializer.Serialize(transactions, JsonOptions));
        File.Move(temp, target, overwrite: true);
    }

    private static void QuarantineCorruptFile(string target)
    {
        try
        {
            // Timestamps have one-second resolution, so two quarantines in the same second
            // overwrite the earlier backup.
            var backup = target + $".corrupt-{DateTimeOffset.UtcNow:yyyyMMddHHmmss}";
            File.Move(target, backup, overwrite: true);
        }
        catch { }
    }

    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true
    };
}
