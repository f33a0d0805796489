/*
 * A process-wide hub for diagnostic events. Emit stamps each event with a runtime-wide sequence
 * number, a UTC time, a correlation id and a copied payload, then hands it to the current session
 * and to any live sinks. A session keeps its own renumbered copy in a queue and raises
 * EventReceived. BeginScope sets a correlation id that later Emit calls in the same async flow
 * pick up. Disposing the scope emits a completion event and restores the previous id.
 * ImportLiveEvent re-emits an event from another source and keeps its original sequence and
 * timestamp in the payload.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NorreZa.Core;

public sealed class GalvirenSpySession : IDisposable
{
    /// <summary>
    /// Holds every event published before Dispose. Snapshot copies it to an array, so callers read
    /// a fixed list while publishing goes on.
    /// </summary>
    private readonly ConcurrentQueue<GalvirenSpyEvent> _events = new();
    private long _sequence;
    private bool _disposed;

    public event Action<GalvirenSpyEvent>? EventReceived;

    public IReadOnlyList<GalvirenSpyEvent> Snapshot() => _events.ToArray();

    internal void Publish(GalvirenSpyEvent source)
    {
        // A disposed session drops new events but keeps its queue, so Snapshot still returns the
        // earlier events.
        if (_disposed)
            return;

        // Each session numbers its events from 1, apart from the runtime-wide source sequence. The
        // `with` copy leaves the caller's event unchanged. For example, source event 57 arriving
        // as this session's third event is stored with Sequence 3.
        var sessionSequence = Interlocked.Increment(ref _sequence);
        var projected = source with { Sequence = sessionSequence };
        _events.Enqueue(projected);
        EventReceived?.Invoke(projected);
    }

    public void Dispose()
    {
        _disposed = true;
        // Clearing the delegate detaches every subscriber at once.
        EventReceived = null;
    }
}

public static class GalvirenSpyRuntime
{
    private static readonly object Sync = new();
    /// <summary>
    /// AsyncLocal lets the correlation id flow into awaited calls, and each logical flow sees its
    /// own value.
    /// </summary>
    private static readonly AsyncLocal<Guid?> Correlation = new();
    private static GalvirenSpySession? _session;
    /// <summary>
    /// A multicast delegate. The += and -= under Sync each build a new instance, so Emit can invoke
    /// the copy it read under the lock after releasing it.
    /// </summary>
    private static Action<GalvirenSpyEvent>? _liveSinks;
    private static long _sourceSequence;

    public static bool IsEnabled { get { lock (Sync) return _session is not null || _liveSinks is not null; } }

    public static GalvirenSpySession StartSession()
    {
        lock (Sync)
        {
            // The replaced session stops receiving events, but a caller holding it can still read
            // its snapshot.
            _session?.Dispose();
            _session = new GalvirenSpySession();
            return _session;
        }
    }

    public static void StopSession()
    {
        lock (Sync)
        {
            _session?.Dispose();
            _session = null;
            // This resets the correlation only in the calling async context.
            Correlation.Value = null;
        }
    }

    /// <summary>
    /// Registers an operational sink without starting a separate developer session.
    /// Dispose the returned token when the owner no longer consumes lifecycle events.
    /// </summary>
    public static IDisposable SubscribeLive(Action<GalvirenSpyEvent> sink)
    {
        ArgumentNullException.ThrowIfNull(sink);

        lock (Sync)
            _liveSinks += sink;

        // Each token removes one registration of this sink. A delegate added twice needs both
        // tokens disposed.
        return new LiveSubscription(sink);
    }

    public static IDisposable BeginScope(
        string component,
        string action,
        string message,
        IReadOnlyDictionary<string, string>? data = null)
    {
        // The outer id is saved so that a nested scope restores it when disposed.
        var previousCorrelation = Correlation.Value;
        var correlationId = Guid.NewGuid();
        Correlation.Value = correlationId;
        Emit(GalvirenSpyEventKind.Flow, GalvirenSpySeverity.Info, component, action, message, data, correlationId);
        return new Scope(previousCorrelation, correlationId, component, action);
    }

    public static void Emit(
        GalvirenSpyEventKind kind,
        GalvirenSpySeverity severity,
        string component,
        string action,
        string message,
        IReadOnlyDictionary<string, string>? data = null,
        Guid? correlationId = null)
    {
        GalvirenSpySession? session;
        Action<GalvirenSpyEvent>? liveSinks;
        // Both targets are read under the lock and invoked outside it, so slow sinks never block
        // Start, Stop or Subscribe.
        lock (Sync)
        {
            session = _session;
            liveSinks = _liveSinks;
        }

        // Nothing is allocated or numbered while no one is listening.
        if (session is null && liveSinks is null)
            return;

        // The new ordinal dictionary is separate from the caller's, so later changes to `data` do
        // not alter the event.
        var payload = data is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : data.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        var sourceSequence = Interlocked.Increment(ref _sourceSequence);
        // The correlation comes from the explicit argument first, then the ambient scope, then
        // Guid.Empty.
        var evt = new GalvirenSpyEvent(sourceSequence, DateTimeOffset.UtcNow, correlationId ?? Correlation.Value ?? Guid.Empty, kind, severity, component, action, message, payload);
        session?.Publish(evt);

        liveSinks?.Invoke(evt);
    }

    public static void ImportLiveEvent(GalvirenSpyEvent source)
    {
        // Emit assigns a fresh sequence and timestamp, so the originals are kept as strings. The
        // timestamp uses round-trip "O" format. Source keys with the same names are overwritten.
        var payload = source.Data.ToDictionary(pair => pair.Key, pair => pair.Value, StringComparer.Ordinal);
        payload["live_source"] = "production-assistant";
        payload["source_sequence"] = source.Sequence.ToString(CultureInfo.InvariantCulture);
        payload["source_timestamp_utc"] = source.TimestampUtc.ToString("O", CultureInfo.InvariantCulture);

        // The source's correlation id is passed as a non-null value, so the importer's ambient
        // scope never replaces it, even when it is Guid.Empty.
        Emit(source.Kind, source.Severity, source.Component, source.Action, source.Message, payload, source.CorrelationId);
    }

    private sealed class LiveSubscription(Action<GalvirenSpyEvent> sink) : IDisposable
    {
        private Action<GalvirenSpyEvent>? _sink = sink;

        public void Dispose()
        {
            // Exchange makes Dispose idempotent even when it is called concurrently.
            var sink = Interlocked.Exchange(ref _sink, null);
            if (sink is null)
                return;

            lock (Sync)
                _liveSinks -= sink;
        }
    }

    private sealed class Scope(Guid? previousCorrelation, Guid correlationId, string component, string action) : IDisposable
    {
        private bool _disposed;

        public void Dispose()
        {
            // A second Dispose neither emits again nor changes the correlation.
            if (_disposed)
                return;

            _disposed = true;
            Emit(
                GalvirenSpyEventKind.Flow,
                GalvirenSpySeverity.Success,
                component,
                action + ".complete",
                "A SPY műveleti lánc lezárult.",
                correlationId: correlationId);
            // This runs after the explicit-id emit and returns the flow to the outer scope's id,
            // or to null.
            Correlation.Value = previousCorrelation;
        }
    }
}
