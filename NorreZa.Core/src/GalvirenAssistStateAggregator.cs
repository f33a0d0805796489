namespace NorreZa.Core;

/// <summary>összesített Assistant-állapot.
/// egymástól független hibák és figyelmeztetések összesített állapota.
/// </summary>
public sealed class GalvirenAssistStateAggregator
{
    private readonly object _gate = new();
    /// <summary>
    /// Keyed by trimmed code; all access goes through _gate.
    /// </summary>
    private readonly Dictionary<string, GalvirenAssistStateEvent> _activeEvents = new(StringComparer.Ordinal);
    private bool _initialized;
    private string _healthyDescription = "A DradaDex készen áll.";

    /// <summary> aktuális legmagasabb súlyosságú állapot.
    /// aktuálisan aktív legmagasabb súlyosságú összesített állapot.
    /// </summary>
    public GalvirenAssistStateSnapshot Snapshot
    {
        get
        {
            lock (_gate)
            {
                return BuildSnapshotLocked();
            }
        }
    }

    /// <summary> állapotváltozás-esemény.
    /// minden változás után az új pillanatfelvételt küldi.
    /// </summary>
    public event Action<GalvirenAssistStateSnapshot>? StateChanged;

    /// <summary> első ellenőrzés eredményének rögzítése.
    /// az első sikeres ellenőrzés regisztrálása.
    /// </summary>
    /// <param name="healthyDescription">egyszerű, felhasználó felé küldhető működésleírás.</param>
    public void MarkInitialized(string? healthyDescription = null)
    {
        GalvirenAssistStateSnapshot snapshot;
        lock (_gate)
        {
            _initialized = true;
            // A blank description keeps the previous healthy text; calling this again is allowed
            // and re-raises StateChanged.
            if (!string.IsNullOrWhiteSpace(healthyDescription))
            {
                _healthyDescription = healthyDescription.Trim();
            }

            snapshot = BuildSnapshotLocked();
        }

        // StateChanged is raised outside the lock so handlers can call back into this class
        // without deadlocking; handlers may therefore see snapshots out of order under concurrent
        // calls.
        StateChanged?.Invoke(snapshot);
    }

    /// <summary> aktív állapot hozzáadása.
    /// konkrét probléma, blokkolás vagy figyelmeztetés hozzáadása vagy frissítése.
    /// </summary>
    /// <param name="code">stabil állapotkód, pl. ADMIN_DETECTED vagy PRINTER_PAPER_EMPTY.</param>
    /// <param name="severity">a hiba/figyelmeztetés/blokkolás súlyossága.</param>
    /// <param name="category">funkcióterületi csoport.</param>
    /// <param name="description">egyszerű, felhasználó felé küldhető leírás.</param>
    /// <param name="technicalDetail">technikai részlet opcionális exit code stb..</param>
    /// <param name="timestamp">esemény keletkezési ideje.</param>
    public void Report(string code, GalvirenAssistStateSeverity severity, GalvirenAssistStateCategory category, string description, string? technicalDetail = null, DateTimeOffset? timestamp = null)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            throw new ArgumentException("A DradaDex állapotkód nem lehet üres.", nameof(code));
        }

        // Unknown and Healthy describe the absence of events, so an active event must be
        // Information or more severe.
        if (severity is GalvirenAssistStateSeverity.Unknown or GalvirenAssistStateSeverity.Healthy)
        {
            throw new ArgumentOutOfRangeException(nameof(severity), "Aktív eseményhez Information vagy súlyosabb állapot szükséges.");
        }

        if (string.IsNullOrWhiteSpace(description))
        {
            throw new ArgumentException("A DradaDex állapotleírás nem lehet üres.", nameof(description));
        }

        GalvirenAssistStateSnapshot snapshot;
        lock (_gate)
        {
            // Codes are trimmed and compared ordinally, so " X" and "X" share one entry while "x"
            // is a separate one; reporting an existing code replaces it.
            var normalized = code.Trim();
            _activeEvents[normalized] = new GalvirenAssistStateEvent(
                normalized,
                severity,
                category,
                timestamp ?? DateTimeOffset.UtcNow,
                description.Trim(),
                technicalDetail?.Trim() is { Length: > 0 } detail ? detail : null);
            snapshot = BuildSnapshotLocked();
        }

        StateChanged?.Invoke(snapshot);
    }

    /// <summary> aktív állapot törlése.
    /// konkrét probléma megszűnése utáni aktív esemény törlése.
    /// </summary>
    public void Resolve(string code)
    {
        if (string.IsNullOrWhiteSpace(code))
        {
            return;
        }

        GalvirenAssistStateSnapshot? snapshot = null;
        lock (_gate)
        {
            // Only an actual removal raises StateChanged, so resolving an unknown code is silent.
            if (_activeEvents.Remove(code.Trim()))
            {
                snapshot = BuildSnapshotLocked();
            }
        }

        if (snapshot is not null)
        {
            StateChanged?.Invoke(snapshot);
        }
    }

    /// <summary> több aktív állapot törlése.
    /// egy ellenőrzési terület több részletesebb eseményének együttes törlése.
    /// </summary>
    public void ResolveMany(params string[] codes)
    {
        if (codes.Length == 0)
        {
            return;
        }

        GalvirenAssistStateSnapshot? snapshot = null;
        lock (_gate)
        {
            var changed = false;
            foreach (var code in codes)
            {
                if (!string.IsNullOrWhiteSpace(code))
                {
                    // One notification is sent for the whole batch, and only when at least one
                    // code was present; blank entries are skipped.
                    changed |= _activeEvents.Remove(code.Trim());
                }
            }

            if (changed)
            {
                snapshot = BuildSnapshotLocked();
            }
        }

        if (snapshot is not null)
        {
            StateChanged?.Invoke(snapshot);
        }
    }

    /// <summary> állapotcsoport törlése.
    /// teljes funkcióterület aktív eseményeinek törlése.
    /// </summary>
    public void ResolveCategory(GalvirenAssistStateCategory category)
    {
        GalvirenAssistStateSnapshot? snapshot = null;
        lock (_gate)
        {
            // Keys are copied to an array first because removing from the dictionary while
            // enumerating it would throw.
            var codes = _activeEvents
                .Where(pair => pair.Value.Category == category)
                .Select(pair => pair.Key)
                .ToArray();
            if (codes.Length == 0)
            {
                // Returning from inside the lock releases it; no event fires when the category had
                // nothing active.
                return;
            }

            foreach (var code in codes)
            {
                _activeEvents.Remove(code);
            }

            snapshot = BuildSnapshotLocked();
        }

        // snapshot is always set here, since the empty case returned earlier.
        StateChanged?.Invoke(snapshot!);
    }

    private GalvirenAssistStateSnapshot BuildSnapshotLocked()
    {
        // Ordering relies on the numeric order of GalvirenAssistStateSeverity, so the most severe
        // event comes first; among equal severities the newest wins. Reordering enum members
        // changes which issue is primary.
        var events = _activeEvents.Values
            .OrderByDescending(value => value.Severity)
            .ThenByDescending(value => value.Timestamp)
            .ToArray();

        // With no active events, status is Unknown until MarkInitialized has run, and Healthy
        // afterwards, even if later problems are resolved.
        if (events.Length == 0)
        {
            if (!_initialized)
            {
                return new GalvirenAssistStateSnapshot(
                    GalvirenAssistStateSeverity.Unknown,
                    "Még nincs megbízható ellenőrzési adat.",
                    events,
                    DateTimeOffset.UtcNow);
            }

            return new GalvirenAssistStateSnapshot(
                GalvirenAssistStateSeverity.Healthy,
                _healthyDescription,
                events,
                DateTimeOffset.UtcNow);
        }

        // The primary event sets the overall severity, text and timestamp; the snapshot time is
        // the event's own time, not the build time.
        var primary = events[0];
        return new GalvirenAssistStateSnapshot(
            primary.Severity,
            primary.Description,
            events,
            primary.Timestamp);
    }
}
