using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Ralmenix.Shared;
using SytaVex;
using Xunit;

namespace Ralmenix.Tests.SytaVex;

/// <summary>
/// The marking store and the sync service on the test run's local.db. The tests share the SytaVex
/// tables, so they stay in this one class and run one after another.
/// </summary>
public class SytaVexHistoryTests
{
    [Fact]
    public void Marking_number_is_digits_base_plus_four_digit_sequence()
    {
        // The base is trimmed and must be all digits; the sequence runs 1–9999 and is padded to
        // four digits, so " 0123 " and "7" give "01230007".
        Assert.True(SytaVexMarkingNumber.TryCreate(" 0123 ", "7", out var value, out _));
        Assert.Equal("01230007", value.MarkingNumber);
        Assert.False(SytaVexMarkingNumber.TryCreate("12a", "7", out _, out _));
        Assert.False(SytaVexMarkingNumber.TryCreate("123", "0", out _, out _));
        Assert.False(SytaVexMarkingNumber.TryCreate("123", "10000", out _, out _));
    }

    [Fact]
    public void Confirmed_number_is_written_once_and_advances_the_sequence()
    {
        // Starts from empty history and no in-flight number, since the tests share these tables.
        var store = CreateEmptyStore();
        var value = Number("123", 41);

        // The number stays in flight until CompleteInFlight confirms it.
        store.MarkInFlight(value, "2D,TEXT");
        Assert.Equal("1230041", store.GetRuntimeState().InFlightMarkingNumber);
        // Completing writes one history row, clears the in-flight number and moves NextSequence
        // from 41 to 42.
        var historyId = store.CompleteInFlight(value, "2D,TEXT", KstTime.NowIsoString(), "A");

        var state = store.GetRuntimeState();
        Assert.Equal(42, state.NextSequence);
        Assert.Equal(string.Empty, state.InFlightMarkingNumber);
        // Marking and completing the same number again returns the same history id and adds no
        // row, so one stays pending.
        store.MarkInFlight(value, "2D,TEXT");
        Assert.Equal(historyId, store.CompleteInFlight(value, "2D,TEXT", KstTime.NowIsoString(), "A"));
        Assert.Equal("1230041", Assert.Single(store.GetRecent(10)).MarkingNumber);
        Assert.Equal(1, store.CountPending());
    }

    [Fact]
    public void A_confirmation_of_another_number_writes_nothing()
    {
        var store = CreateEmptyStore();
        store.MarkInFlight(Number("123", 41), "2D,TEXT");

        // Completing a number other than the in-flight one throws and leaves the in-flight number,
        // the sequence and the history unchanged.
        Assert.Throws<InvalidOperationException>(() =>
            store.CompleteInFlight(Number("123", 42), "2D,TEXT", KstTime.NowIsoString(), "A"));

        var state = store.GetRuntimeState();
        Assert.Equal("1230041", state.InFlightMarkingNumber);
        Assert.Equal(41, state.NextSequence);
        Assert.Equal(0, store.CountPending());
    }

    [Fact]
    public async Task Sync_sends_pending_history_and_removes_what_the_server_saved()
    {
        var store = CreateEmptyStore();
        // Two history rows: 1230001 and 1230002.
        AddHistory(store, 1, 2);
        var progress = new ListProgress();

        var (result, requestBody) = await SyncAgainstServerAsync(store, progress, items =>
            (200, JsonSerializer.Serialize(items.Select(item => item with { DbSaved = item.MarkingNumber == "1230001" }))));

        var sent = JsonSerializer.Deserialize<List<SytaVexSyncApiItem>>(requestBody)!;
        Assert.Equal(["1230001", "1230002"], sent.Select(item => item.MarkingNumber));
        // MarkedAt goes out as "yyyy-MM-dd HH:mm:ss" without an offset, although it was stored as
        // KstTime ISO text.
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$", sent[0].MarkedAt);
        // Items are sent with DbSaved false; only the server's answer sets it.
        Assert.False(sent[0].DbSaved);
        // One of two saved means no success: attempted 2, synced 1.
        Assert.Equal((false, 2, 1), (result.IsSuccess, result.AttemptedCount, result.SyncedCount));
        // Only the row the server did not save stays pending.
        Assert.Equal("1230002", Assert.Single(store.GetPendingBatchAfter(0, 10)).MarkingNumber);
        Assert.Equal(new SytaVexSyncProgress(2, 1), progress.Reports.Last());
    }

    [Fact]
    public async Task Sync_to_a_failing_server_returns_a_failure_and_keeps_the_history()
    {
        var store = CreateEmptyStore();
        AddHistory(store, 1, 2);

        // On a 500 answer nothing is removed, so both rows stay pending.
        var (result, _) = await SyncAgainstServerAsync(store, null, _ => (500, "{}"));

        Assert.False(result.IsSuccess);
        Assert.Equal(0, result.SyncedCount);
        Assert.Equal(2, store.CountPending());
    }

    [Fact]
    public void Sync_address_must_be_http_and_is_kept_in_local_db()
    {
        // Non-http schemes and blank input are rejected; surrounding spaces are trimmed.
        Assert.False(SytaVexSyncService.TryCreateEndpoint("ftp://127.0.0.1/sync", out _));
        Assert.False(SytaVexSyncService.TryCreateEndpoint("  ", out _));
        Assert.True(SytaVexSyncService.TryCreateEndpoint(" http://localhost:5000/api/sync ", out var endpoint));

        new SytaVexSyncEndpointStore().Save(endpoint);

        // A new instance reads the trimmed address back from local.db.
        Assert.Equal("http://localhost:5000/api/sync", new SytaVexSyncEndpointStore().LoadOrDefault());
    }

    private static SytaVexMarkingStore CreateEmptyStore()
    {
        // App creates a LocalAppConfigStore before MainWindow builds the marking store; that
        // registers the SQLite provider.
        _ = new LocalAppConfigStore();
        var store = new SytaVexMarkingStore();
        // Both history and in-flight state are cleared so rows from earlier tests do not leak in.
        store.ClearAllHistory();
        store.ClearInFlightForManualRecovery();
        return store;
    }

    private static SytaVexMarkingValue Number(string baseNumber, int sequence)
    {
        // The returned error becomes the assert message if creation fails.
        Assert.True(SytaVexMarkingNumber.TryCreate(baseNumber, sequence.ToString(), out var value, out var error), error);
        return value;
    }

    private static void AddHistory(SytaVexMarkingStore store, params int[] sequences)
    {
        foreach (var sequence in sequences)
        {
            var value = Number("123", sequence);
            // Each number goes through mark and then complete, as a confirmed marking does.
            store.MarkInFlight(value, "2D,TEXT");
            store.CompleteInFlight(value, "2D,TEXT", KstTime.NowIsoString(), "A");
        }
    }

    /// <summary>
    /// Serves one request on 127.0.0.1 with the given status and body while the sync runs.
    /// </summary>
    private static async Task<(SytaVexSyncResult Result, string RequestBody)> SyncAgainstServerAsync(
        SytaVexMarkingStore store,
        IProgress<SytaVexSyncProgress>? progress,
        Func<List<SytaVexSyncApiItem>, (int Status, string Body)> answer)
    {
        // Port 0 lets the OS pick a free port; the probe is stopped so HttpListener can bind it.
        var portProbe = new TcpListener(IPAddress.Loopback, 0);
        portProbe.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)portProbe.LocalEndpoint).Port}/sync/";
        portProbe.Stop();
        using var listener = new HttpListener();
        // HttpListener prefixes must end with "/".
        listener.Prefixes.Add(address);
        listener.Start();
        // Answers exactly one request, so the sync must send all pending items in one call here.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var body = await reader.ReadToEndAsync();
            var (status, answerBody) = answer(JsonSerializer.Deserialize<List<SytaVexSyncApiItem>>(body)!);
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            var bytes = Encoding.UTF8.GetBytes(answerBody);
            await context.Response.OutputStream.WriteAsync(bytes);
            // Closing ends the response so the client's read completes.
            context.Response.Close();
            return body;
        });

        var result = await new SytaVexSyncService()
            .SyncPendingAsync(store, new Uri(address), progress, CancellationToken.None)
            .WaitAsync(TimeSpan.FromSeconds(30));
        // The request body is returned so the test can check what the sync sent.
        return (result, await serve.WaitAsync(TimeSpan.FromSeconds(5)));
    }

    private sealed class ListProgress : IProgress<SytaVexSyncProgress>
    {
        public List<SytaVexSyncProgress> Reports { get; } = [];

        public void Report(SytaVexSyncProgress value) => Reports.Add(value);
    }
}
