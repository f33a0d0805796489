using System.Text;

namespace NorreZa.Core.Tests;

public class GrubEnvironmentBlockTests
{
    [Fact]
    public void VariablesSurviveSerializeAndParse()
    {
        var block = GrubEnvironmentBlock.Create();
        block.Set("next_entry", "galviren-b");
        block.Set("galviren_note", "first line\nsecond \\ line #2");
        block.Set("boot_once", "1");
        block.Unset("boot_once");

        var bytes = block.Serialize();
        var parsed = GrubEnvironmentBlock.Parse(bytes);

        Assert.Equal(GrubEnvironmentBlock.DefaultSize, bytes.Length);
        Assert.StartsWith(GrubEnvironmentBlock.Signature, Encoding.ASCII.GetString(bytes));
        Assert.Equal((byte)'#', bytes[^1]);
        Assert.Equal("galviren-b", parsed.Get("next_entry"));
        Assert.Equal("first line\nsecond \\ line #2", parsed.Get("galviren_note"));
        Assert.Null(parsed.Get("boot_once"));
        Assert.Equal(bytes, parsed.Serialize());
    }

    [Fact]
    public void BrokenBlocksAndValuesAreRefused()
    {
        var header = GrubEnvironmentBlock.Signature;
        Block(header + "a=1\na=2\n");
        Block("# GRUB Environment Blok\n" + new string('#', 1000));
        Block(header + "bad-name=1\n");
        Block(header + "value=unterminated" + new string('#', 900));
        Block(header + "value=\u00e9\n");

        var block = GrubEnvironmentBlock.Create();
        Assert.Throws<InvalidDataException>(() => block.Set("next entry", "x"));
        Assert.Throws<InvalidDataException>(() => block.Set("next_entry", "a\rb"));
        Assert.Throws<InvalidDataException>(() => block.Set("next_entry", new string('x', 257)));
        for (var index = 0; index < 5; index++) block.Set("v" + index, new string('x', 256));
        Assert.Throws<InvalidDataException>(() => block.Serialize());
        Assert.Throws<ArgumentOutOfRangeException>(() => GrubEnvironmentBlock.Create(512));

        static void Block(string text) =>
            Assert.Throws<InvalidDataException>(() => GrubEnvironmentBlock.Parse(Encoding.Latin1.GetBytes(text)));
    }
}

public class PendingActivationStoreTests
{
    private static PendingActivationTransaction Transaction(DateTimeOffset updated, PendingActivationState state = PendingActivationState.Reserved) =>
        new(GalvirenIdentifierGenerator.NewInstallationId(), "LIC-7", Guid.NewGuid(), updated.AddHours(1), state, updated);

    [Fact]
    public void TransactionsAreStoredReplacedAndRemoved()
    {
        var path = Path.Combine(TestData.TempDirectory(), "store", "pending.json");
        var older = Transaction(DateTimeOffset.UtcNow.AddMinutes(-5));
        var newer = Transaction(DateTimeOffset.UtcNow);

        PendingActivationStore.Upsert(newer, path);
        PendingActivationStore.Upsert(older, path);
        PendingActivationStore.Upsert(older with { State = PendingActivationState.WriteVerified }, path);
        var loaded = PendingActivationStore.Load(path);

        Assert.Equal([older.RequestId, newer.RequestId], loaded.Select(item => item.RequestId));
        Assert.True(loaded[0].RequiresCommit);
        var reservation = loaded[0].ToReservation();
        Assert.Equal((older.InstallationId, "LIC-7", string.Empty), (reservation.InstallationId, reservation.LicenseId, reservation.LicenseCertificate));

        PendingActivationStore.Remove(older.RequestId, path);
        Assert.Equal([newer.RequestId], PendingActivationStore.Load(path).Select(item => item.RequestId));
        PendingActivationStore.Remove(newer.RequestId, path);
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void CorruptFileIsSetAsideAndInvalidEntriesRefused()
    {
        var directory = TestData.TempDirectory();
        var path = Path.Combine(directory, "pending.json");
        File.WriteAllText(path, "{ not json");

        Assert.Empty(PendingActivationStore.Load(path));
        Assert.False(File.Exists(path));
        Assert.Single(Directory.GetFiles(directory, "pending.json.corrupt-*"));
        Assert.Throws<InvalidDataException>(() => PendingActivationStore.Upsert(Transaction(DateTimeOffset.UtcNow) with { InstallationId = "SLI1-short" }, path));
        Assert.Throws<InvalidDataException>(() => PendingActivationStore.Upsert(Transaction(DateTimeOffset.UtcNow) with { RequestId = Guid.Empty }, path));
        Assert.False(File.Exists(path));
    }
}

public class GalvirenAssistStateAggregatorTests
{
    [Fact]
    public void MostSevereEventLeadsTheSnapshot()
    {
        var aggregator = new GalvirenAssistStateAggregator();
        var changes = new List<GalvirenAssistStateSnapshot>();
        aggregator.StateChanged += changes.Add;
        var now = DateTimeOffset.UtcNow;

        Assert.Equal(GalvirenAssistStateSeverity.Unknown, aggregator.Snapshot.Severity);
        aggregator.MarkInitialized("  Minden rendben.  ");
        aggregator.Report("USB_SLOW", GalvirenAssistStateSeverity.Warning, GalvirenAssistStateCategory.Usb, "Lassú pendrive.", timestamp: now);
        aggregator.Report(" LICENSE_EXPIRED ", GalvirenAssistStateSeverity.Error, GalvirenAssistStateCategory.License, "Lejárt licenc.", " ", now.AddMinutes(-1));
        aggregator.Report("UPDATE_READY", GalvirenAssistStateSeverity.Information, GalvirenAssistStateCategory.Update, "Frissítés érhető el.", timestamp: now.AddMinutes(1));

        var snapshot = aggregator.Snapshot;
        Assert.Equal(GalvirenAssistStateSeverity.Error, snapshot.Severity);
        Assert.Equal("Lejárt licenc.", snapshot.Description);
        Assert.Equal(now.AddMinutes(-1), snapshot.Timestamp);
        Assert.Equal(["LICENSE_EXPIRED", "USB_SLOW", "UPDATE_READY"], snapshot.ActiveEvents.Select(item => item.Code));
        Assert.Null(snapshot.ActiveEvents[0].TechnicalDetail);

        aggregator.Resolve("LICENSE_EXPIRED");
        Assert.Equal(GalvirenAssistStateSeverity.Warning, aggregator.Snapshot.Severity);
        aggregator.ResolveCategory(GalvirenAssistStateCategory.Usb);
        aggregator.ResolveMany("UPDATE_READY", "UNKNOWN");
        Assert.Equal((GalvirenAssistStateSeverity.Healthy, "Minden rendben."), (aggregator.Snapshot.Severity, aggregator.Snapshot.Description));
        Assert.Equal(7, changes.Count);
    }

    [Fact]
    public void ReportsWithoutContentAndUnknownResolvesChangeNothing()
    {
        var aggregator = new GalvirenAssistStateAggregator();
        var changes = 0;
        aggregator.StateChanged += _ => changes++;

        Assert.Throws<ArgumentOutOfRangeException>(() => aggregator.Report("X", GalvirenAssistStateSeverity.Healthy, GalvirenAssistStateCategory.General, "x"));
        Assert.Throws<ArgumentException>(() => aggregator.Report(" ", GalvirenAssistStateSeverity.Error, GalvirenAssistStateCategory.General, "x"));
        Assert.Throws<ArgumentException>(() => aggregator.Report("X", GalvirenAssistStateSeverity.Error, GalvirenAssistStateCategory.General, " "));
        aggregator.Resolve("X");
        aggregator.ResolveMany("X", " ");
        aggregator.ResolveCategory(GalvirenAssistStateCategory.Storage);

        Assert.Equal(0, changes);
        Assert.Empty(aggregator.Snapshot.ActiveEvents);
    }
}

[CollectionDefinition("Spy", DisableParallelization = true)]
public class SpyCollection;

[Collection("Spy")]
public class GalvirenAssistStateMachineTests
{
    [Fact]
    public void NavigationLeavesAuditEventsInTheSpySession()
    {
        using var session = GalvirenSpyRuntime.StartSession();
        var machine = new GalvirenAssistStateMachine();

        machine.Navigate(AssistPageKind.Status);
        machine.Navigate(AssistPageKind.Status);
        machine.SetPageBeforeConfirmation(AssistPageKind.Media);
        machine.SetExpanded(true);
        machine.ResetForAuthenticatedTray();
        GalvirenSpyRuntime.StopSession();
        machine.Navigate(AssistPageKind.Update);

        var events = session.Snapshot();
        Assert.Equal(["current-page", "page-before-confirmation", "expanded", "authenticated-tray-reset"], events.Select(item => item.Action));
        Assert.Equal([1L, 2, 3, 4], events.Select(item => item.Sequence));
        Assert.Equal(("Home", "Status"), (events[0].Data["old_state"], events[0].Data["new_state"]));
        Assert.All(events, item => Assert.Equal((GalvirenSpyEventKind.State, "Assistant.StateMachine"), (item.Kind, item.Component)));
        Assert.Equal(("Status", "Home", "True", "False"), (events[3].Data["old_page"], events[3].Data["new_page"], events[3].Data["old_expanded"], events[3].Data["new_expanded"]));
        Assert.Equal((AssistPageKind.Update, AssistPageKind.GalvirenLite, false), (machine.CurrentPage, machine.PageBeforeConfirmation, machine.IsExpanded));
    }
}

[Collection("Spy")]
public class GalvirenSpyRuntimeTests
{
    [Fact]
    public void ScopesSinksAndImportsCarryCorrelation()
    {
        var live = new List<GalvirenSpyEvent>();
        var subscription = GalvirenSpyRuntime.SubscribeLive(live.Add);
        using var session = GalvirenSpyRuntime.StartSession();
        var data = new Dictionary<string, string> { ["file"] = "a.iso" };

        using (GalvirenSpyRuntime.BeginScope("Downloader", "download", "Letöltés indul.", data))
        {
            data["file"] = "changed";
            GalvirenSpyRuntime.Emit(GalvirenSpyEventKind.Http, GalvirenSpySeverity.Trace, "Downloader", "range", "Range kérés.");
        }
        var foreign = new GalvirenSpyEvent(42, DateTimeOffset.UnixEpoch, Guid.NewGuid(), GalvirenSpyEventKind.Error, GalvirenSpySeverity.Error,
            "Assistant", "crash", "Hiba.", new Dictionary<string, string> { ["live_source"] = "x", ["code"] = "E1" });
        GalvirenSpyRuntime.ImportLiveEvent(foreign);
        subscription.Dispose();
        subscription.Dispose();
        GalvirenSpyRuntime.Emit(GalvirenSpyEventKind.Flow, GalvirenSpySeverity.Info, "After", "unsubscribed", "x");
        GalvirenSpyRuntime.StopSession();

        var events = session.Snapshot();
        Assert.Equal(["download", "range", "download.complete", "crash", "unsubscribed"], events.Select(item => item.Action));
        Assert.Equal("a.iso", events[0].Data["file"]);
        Assert.NotEqual(Guid.Empty, events[0].CorrelationId);
        Assert.Equal(events[0].CorrelationId, events[1].CorrelationId);
        Assert.Equal(events[0].CorrelationId, events[2].CorrelationId);
        Assert.Equal(foreign.CorrelationId, events[3].CorrelationId);
        Assert.Equal(("production-assistant", "42", "E1"), (events[3].Data["live_source"], events[3].Data["source_sequence"], events[3].Data["code"]));
        Assert.Equal(Guid.Empty, events[4].CorrelationId);
        Assert.Equal(4, live.Count);
        Assert.Equal(1, live[1].Sequence - live[0].Sequence);
        Assert.False(GalvirenSpyRuntime.IsEnabled);
    }

    [Fact]
    public void NewSessionEndsTheOldOne()
    {
        var first = GalvirenSpyRuntime.StartSession();
        var received = 0;
        first.EventReceived += _ => received++;
        var second = GalvirenSpyRuntime.StartSession();
        GalvirenSpyRuntime.Emit(GalvirenSpyEventKind.Data, GalvirenSpySeverity.Info, "C", "a", "m");
        GalvirenSpyRuntime.StopSession();

        Assert.Empty(first.Snapshot());
        Assert.Equal(0, received);
        Assert.Equal(1, second.Snapshot().Single().Sequence);
    }
}

public class GalvirenIdentifierTests
{
    [Fact]
    public void MediaIdentityIsNormalisedFromTheSerial()
    {
        Assert.Equal("USB1-AB12CD-16000000000", GalvirenMediaIdentity.FromSerial(" ab-12 cd ", 16_000_000_000));
        Assert.True(GalvirenMediaIdentity.IsValid("USB1-AB12CD-16000000000"));
        Assert.False(GalvirenMediaIdentity.IsValid("USB1-AB12CD-016000000000"));
        Assert.False(GalvirenMediaIdentity.IsValid("USB1-ab12cd-1"));
        Assert.Throws<InvalidDataException>(() => GalvirenMediaIdentity.FromSerial("a-b-c", 1));
        Assert.Throws<InvalidDataException>(() => GalvirenMediaIdentity.FromSerial(new string('A', 97), 1));
        Assert.Throws<InvalidDataException>(() => GalvirenMediaIdentity.FromSerial("ABCD1234", 0));
    }

    [Fact]
    public void GeneratedIdentifiersHaveTheStoredShape()
    {
        var installation = GalvirenIdentifierGenerator.NewInstallationId();
        var device = GalvirenIdentifierGenerator.NewUpdaterDeviceId();

        Assert.Matches("^SLI1-[0-9a-f]{32}$", installation);
        Assert.Matches("^UPD1-[0-9a-f]{32}$", device);
        Assert.NotEqual(installation, GalvirenIdentifierGenerator.NewInstallationId());
        Assert.Equal(installation, ProvisioningEnvelope.Parse(Provisioning.Envelope(installation).Serialize()).InstallationId);
    }
}
