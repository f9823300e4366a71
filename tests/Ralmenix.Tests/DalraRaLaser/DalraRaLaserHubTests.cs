using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using DalraRa;
using Microsoft.Data.Sqlite;
using Ralmenix.Shared;
using SytaVex;
using Xunit;

namespace Ralmenix.Tests.DalraRaLaser;

/// <summary>
/// DalraRa's hub on its own pipe, SytaVex's client or a GarvaRo pipe as callers, and a loopback TCP
/// listener as the laser marker, reached through the TCP client and app call route in local.db.
/// </summary>
public sealed class DalraRaLaserHubTests : IAsyncLifetime
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly string deviceGuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
    private readonly TcpListener marker = new(IPAddress.Loopback, 0);
    private readonly List<TcpClient> markerClients = new();
    private InterAppNamedPipeService dalrara = null!;
    private InterAppNamedPipeService sytavexPipe = null!;
    private InterAppNamedPipeService garvaroPipe = null!;
    private SytaVexAgentsClient sytavex = null!;
    /// <summary>
    /// Unbounded, so the pipe callback's TryWrite never fails. Replies are read in arrival order.
    /// </summary>
    private readonly Channel<InterAppMessage> garvaroInbox = Channel.CreateUnbounded<InterAppMessage>();

    public Task InitializeAsync()
    {
        marker.Start();
        var store = new LocalAppConfigStore();
        // The route below names "laser_01" while the client key is "LASER_01". The lookup is
        // expected to ignore case.
        store.SaveTcpClientSettings(deviceGuid, new[]
        {
            new LocalTcpClientEntry(0, "LASER_01", "Laser", string.Empty, "127.0.0.1", ((IPEndPoint)marker.LocalEndpoint).Port.ToString(), Array.Empty<LocalTcpClientTagEntry>(), false, true, 1),
        });
        store.SaveAppCallRoutes(deviceGuid, new[] { new LocalAppCallRouteEntry(0, "laser", "tcp", "laser_01", true, 1) });

        dalrara = new InterAppNamedPipeService("dalrara", deviceGuid);
        var hub = new DalraRaHub(store, deviceGuid, message => dalrara.TrySendAsync(message));
        // Handlers are attached before any pipe starts, so no early message goes unhandled.
        dalrara.MessageReceived += (_, e) => hub.HandleMessage(e.Message);
        sytavexPipe = new InterAppNamedPipeService("sytavex", deviceGuid);
        sytavex = new SytaVexAgentsClient(sytavexPipe);
        sytavexPipe.MessageReceived += (_, e) => sytavex.HandleMessage(e.Message);
        garvaroPipe = new InterAppNamedPipeService("garvaro", deviceGuid);
        garvaroPipe.MessageReceived += (_, e) => garvaroInbox.Writer.TryWrite(e.Message);
        dalrara.Start();
        sytavexPipe.Start();
        garvaroPipe.Start();
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // The marker's sockets are closed first, then the pipes.
        markerClients.ForEach(client => client.Dispose());
        marker.Stop();
        await sytavexPipe.DisposeAsync();
        await garvaroPipe.DisposeAsync();
        await dalrara.DisposeAsync();
    }

    [Fact]
    public async Task SytaVex_connects_marks_one_value_with_ack_and_completion_and_disconnects()
    {
        Assert.True((await sytavex.ConnectAsync(CancellationToken.None)).Success);
        var laser = await AcceptMarkerAsync();

        var operation = await sytavex.SendDataAsync("A0001", "2D,TEXT", CancellationToken.None);
        // Each object name from "2D,TEXT" is paired with the value, framed by STX and ETX.
        Assert.Equal("\u0002DS:2D:A0001:TEXT:A0001\u0003", await ReadFrameAsync(laser));
        await WriteAsync(laser, "\u0002DS:OK\u0003");
        // Accepted resolves on the DS ack. Completed waits for the marking result.
        var accepted = await operation.Accepted.WaitAsync(Wait);
        Assert.True(accepted.Success);
        Assert.Equal("DS:OK", accepted.Message);

        // While the first value awaits completion, another send is refused.
        var second = await sytavex.SendDataAsync("A0002", "2D,TEXT", CancellationToken.None);
        var refused = await second.Accepted.WaitAsync(Wait);
        Assert.False(refused.Success);
        Assert.Equal("LASER_REQUEST_PENDING", refused.ErrorCode);

        // The completion arrives unframed as "MS OK" and is still recognized.
        await WriteAsync(laser, "MS OK");
        var completed = await operation.Completed.WaitAsync(Wait);
        Assert.True(completed.Success);
        Assert.Equal("A0001", SytaVexAgentsClient.ReadResultValue(completed));

        Assert.True((await sytavex.DisconnectAsync(CancellationToken.None)).Success);
    }

    [Fact]
    public async Task SytaVex_is_refused_while_GarvaRo_owns_the_laser_until_it_forces_GarvaRo_off()
    {
        Assert.True((await CallAsGarvaRoAsync("laserConn", null)).Success);
        var laser = await AcceptMarkerAsync();
        var data = SendAsGarvaRoAsync("laserData", new { VALUE = "B0001", OBJECT_NAME = "2D" });
        Assert.Equal("\u0002DS:2D:B0001\u0003", await ReadFrameAsync(laser));
        await WriteAsync(laser, "\u0002DS:OK\u0003");
        Assert.True(await ReadResultAsync(await data));

        // GarvaRo's open connection owns the laser until it is forced off.
        var refused = await sytavex.ConnectAsync(CancellationToken.None);
        Assert.False(refused.Success);
        Assert.Equal("LASER_IN_USE_BY_GARVARO", refused.ErrorCode);

        Assert.True((await sytavex.ForceDisconnectGarvaRoAsync(CancellationToken.None)).Success);
        // GarvaRo is told through a failed laserDis result.
        var notice = (await garvaroInbox.Reader.ReadAsync().AsTask().WaitAsync(Wait)).DeserializePayload<InterAppBridgeResultPayload>()!;
        Assert.Equal("laserDis", notice.Method);
        Assert.False(notice.Success);

        Assert.True((await sytavex.ConnectAsync(CancellationToken.None)).Success);
        // Reconnecting opens a new socket to the marker.
        await AcceptMarkerAsync();
        Assert.True((await sytavex.DisconnectAsync(CancellationToken.None)).Success);
    }

    [Fact]
    public async Task Autonics_start_records_a_batch_that_MS_confirms_and_stop_clears_an_unconfirmed_one()
    {
        // Head A, start 1, 4 digits and count 2 give A0001 and A0002. Object names SN_1 and SN_2
        // come from "SN".
        Assert.True((await CallAsGarvaRoAsync("autonicsLaserStandby", new { SERIAL_HEAD = "A", START_NO = 1, DIGITS = "4", CREATE_COUNT = 2, OBJ_NAME = "SN", FILE_NAME = "F1" })).Success);
        Assert.True((await CallAsGarvaRoAsync("autonicsLaserReady", new { MARKING_MODE = "manual" })).Success);

        var start = SendAsGarvaRoAsync("autonicsLaserStart", null);
        var laser = await AcceptMarkerAsync();
        Assert.Equal("\u0002DS:SN_1:A0001:SN_2:A0002\u0003", await ReadFrameAsync(laser));
        // The ack and the MS confirmation come in one write, and both must be parsed.
        await WriteAsync(laser, "\u0002DS:OK\u0003\u0002MS:OK\u0003");
        var started = (await ReadReplyAsync(await start)).DeserializePayload<InterAppBridgeResultPayload>()!;
        Assert.True(started.Success);
        Assert.Equal("""{"serialValues":["A0001","A0002"]}""", started.PayloadJson);
        // After confirmation the next start is 1 + 2 = 3.
        var confirmed = await WaitForContextAsync(context => context.NextStartNo == 3);
        Assert.Equal(new[] { "A0001", "A0002" }, confirmed.LastMarkedSerialValues);
        Assert.Equal(("confirmed", "confirmed"), ReadBatchAndItemStatus(confirmed.LastBatchId));

        var next = SendAsGarvaRoAsync("autonicsLaserStart", null);
        // The second batch continues at 3 with A0003 and A0004. It gets only the ack, so it stays
        // unconfirmed.
        Assert.Equal("\u0002DS:SN_1:A0003:SN_2:A0004\u0003", await ReadFrameAsync(laser));
        await WriteAsync(laser, "\u0002DS:OK\u0003");
        Assert.True(await ReadResultAsync(await next));
        var batchId = new DalraRaLaserRuntimeStore().GetReadyContext()!.LastBatchId;
        // Stopping before MS arrives deletes the unconfirmed batch rows and leaves the next start
        // at 3, not 5.
        Assert.True((await CallAsGarvaRoAsync("autonicsLaserStop", null)).Success);
        await WriteAsync(laser, "MS OK");
        // The late MS reply still updates the status code.
        await WaitForContextAsync(context => context.LastStatusCode == "MS:OK");

        var runtime = await sytavex.GetRuntimeContextAsync(CancellationToken.None);
        Assert.True(runtime.HasContext);
        Assert.Equal((3, "stop"), (runtime.NextStartNo, runtime.Status));
        Assert.Equal((string.Empty, string.Empty), ReadBatchAndItemStatus(batchId));
        // Releases GarvaRo's connection so the laser is free for the next test.
        Assert.True((await CallAsGarvaRoAsync("laserDis", null)).Success);
    }

    [Fact]
    public async Task A_framed_reply_split_across_reads_is_handed_on_whole_once_its_ETX_arrives()
    {
        var route = new LaserTransportRouteResolution("laser", "tcp", "laser_01", "marker");
        // Exercises the transport session directly, with no hub or pipe.
        using var session = await LaserTransportSession.ConnectTcpAsync(route, "127.0.0.1", ((IPEndPoint)marker.LocalEndpoint).Port, CancellationToken.None);
        var laser = await AcceptMarkerAsync();
        var replies = Channel.CreateUnbounded<string>();
        _ = session.RunReceiveLoopAsync(reply => replies.Writer.TryWrite(reply), CancellationToken.None);

        await WriteAsync(laser, "\u0002DS:OK");
        // The delay makes the two writes arrive in separate reads.
        await Task.Delay(200);
        await WriteAsync(laser, "\u0003");
        Assert.Equal("\u0002DS:OK\u0003", await replies.Reader.ReadAsync().AsTask().WaitAsync(Wait));
    }

    private async Task<TcpClient> AcceptMarkerAsync()
    {
        var client = await marker.AcceptTcpClientAsync().WaitAsync(Wait);
        markerClients.Add(client);
        return client;
    }

    private static async Task<string> ReadFrameAsync(TcpClient laser)
    {
        var frame = new StringBuilder();
        var buffer = new byte[1];
        // Reads one byte at a time so no byte past the ETX is consumed. The cast assumes ASCII.
        while (!frame.ToString().EndsWith('\u0003'))
        {
            Assert.Equal(1, await laser.GetStream().ReadAsync(buffer).AsTask().WaitAsync(Wait));
            frame.Append((char)buffer[0]);
        }

        return frame.ToString();
    }

    private static Task WriteAsync(TcpClient laser, string text)
    {
        return laser.GetStream().WriteAsync(Encoding.ASCII.GetBytes(text)).AsTask();
    }

    private async Task<string> SendAsGarvaRoAsync(string method, object? args)
    {
        // With no args, payloadJson is sent as null rather than "null".
        var call = InterAppBridgeCallPayload.Create("garvaro", "main", "https://page", method, args is null ? null! : JsonSerializer.Serialize(args), true);
        var message = InterAppMessage.Create("garvaro", "dalrara", InterAppMessageTypes.AppBridgeCall, JsonSerializer.Serialize(call));
        Assert.True(await garvaroPipe.TrySendAsync(message));
        return message.MessageId;
    }

    private async Task<InterAppMessage> ReadReplyAsync(string messageId)
    {
        // Assumes the next inbox message is this reply, and asserts it.
        var reply = await garvaroInbox.Reader.ReadAsync().AsTask().WaitAsync(Wait);
        Assert.Equal(messageId, reply.ReplyToMessageId);
        return reply;
    }

    private async Task<bool> ReadResultAsync(string messageId)
    {
        return (await ReadReplyAsync(messageId)).DeserializePayload<InterAppBridgeResultPayload>()!.Success;
    }

    private async Task<InterAppBridgeResultPayload> CallAsGarvaRoAsync(string method, object? args)
    {
        return (await ReadReplyAsync(await SendAsGarvaRoAsync(method, args))).DeserializePayload<InterAppBridgeResultPayload>()!;
    }

    private static async Task<LaserReadyRuntimeContext> WaitForContextAsync(Func<LaserReadyRuntimeContext, bool> condition)
    {
        var store = new DalraRaLaserRuntimeStore();
        // Polls for at most 100 × 100 ms = 10 s.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            if (store.GetReadyContext() is { } context && condition(context))
            {
                return context;
            }

            await Task.Delay(100);
        }

        throw new TimeoutException("The laser ready context did not reach the expected state.");
    }

    /// <summary>
    /// The batch status and its items' distinct status, or empty strings when the rows are gone.
    /// </summary>
    private static (string Batch, string Items) ReadBatchAndItemStatus(long batchId)
    {
        using var connection = new SqliteConnection($"Data Source={WindowsAppStoragePaths.ResolveDatabasePath("device_runtime.db")}");
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT COALESCE((SELECT status FROM laser_runtime_batch WHERE batch_id = $id), ''),
                   COALESCE((SELECT group_concat(DISTINCT status) FROM laser_runtime_item WHERE batch_id = $id), '');
            """;
        command.Parameters.AddWithValue("$id", batchId);
        using var reader = command.ExecuteReader();
        reader.Read();
        return (reader.GetString(0), reader.GetString(1));
    }
}
