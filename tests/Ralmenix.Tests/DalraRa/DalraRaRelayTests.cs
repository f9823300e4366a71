using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using DalraRa;
using Ralmenix.Shared;
using Xunit;

namespace Ralmenix.Tests.DalraRa;

/// <summary>
/// DalraRaRelayClientRuntime built from DalraRaHub as App.OnStartup builds it, against an
/// HttpListener on 127.0.0.1 that plays the relay server.
/// </summary>
public class DalraRaRelayTests
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Relay_laser_marked_serial_with_a_string_target_index_is_sent_to_garvaro_as_laser_input()
    {
        var (hub, sent, store, uuid) = DalraRaHubTests.CreateHub();
        var port = SaveRelaySetting(store, uuid);
        // The mapping ties site S100 to this device. A random Id keeps the row apart from others
        // in the shared database.
        store.ReplaceAppMesMappings(uuid, [new LocalAppMesMappingEntry(Random.Shared.NextInt64(1, long.MaxValue), "S100", uuid, "MES-" + uuid, "F1", 1, 2, 3, 0, true, true, 1)]);
        using var listener = StartListener(port);
        await using var relay = CreateRuntime(hub);

        await relay.RefreshAsync(hub.ReadRelaySettings());
        var context = await listener.GetContextAsync().WaitAsync(Timeout);
        var query = context.Request.Url!.Query;
        // The query string is taken before the upgrade. It must carry the device uuid and the
        // mapped sitecode.
        using var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        // The frames follow the SignalR JSON hub protocol. Each ends with the 0x1E separator, "{}"
        // acknowledges the client handshake, and type 1 is an invocation.
        await socket.ReceiveAsync(new byte[1024], CancellationToken.None).WaitAsync(Timeout);
        await SendTextAsync(socket, "{}\u001e");
        // locationIdx arrives as the string "1", and it must still be matched.
        await SendTextAsync(socket, "{\"type\":1,\"target\":\"relay\",\"arguments\":[{\"messageType\":\"laser_marked_serial\",\"target\":{\"sitecode\":\"S100\",\"locationIdx\":\"1\"},\"serialValue\":\"S-1\"}]}\u001e");
        // Polls for at most 500 × 20 ms = 10 s.
        for (var wait = 0; wait < 500 && sent.Count == 0; wait++)
        {
            await Task.Delay(20);
        }

        var message = Assert.Single(sent);
        Assert.Equal(("garvaro", "app.laser.input"), (message.ToAppId, message.MessageType));
        Assert.Equal("S-1", message.DeserializePayload<InterAppLaserInputPayload>()!.Value);
        Assert.Contains("uuid=" + uuid, query);
        Assert.Contains("sitecode=S100", query);
    }

    [Fact]
    public async Task Vision_group_result_from_zvision_over_the_pipe_is_posted_to_the_relay_send_api()
    {
        var (hub, _, store, uuid) = DalraRaHubTests.CreateHub();
        var port = SaveRelaySetting(store, uuid);
        using var listener = StartListener(port);
        var posted = new TaskCompletionSource<(string Path, string Body)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The socket upgrade gets a 404, so the runtime never connects and only the vision POST is
        // answered.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                if (context.Request.HttpMethod == "POST")
                {
                    using var reader = new StreamReader(context.Request.InputStream);
                    posted.TrySetResult((context.Request.Url!.AbsolutePath, await reader.ReadToEndAsync()));
                }

                // The relay socket is refused; only the vision post is served.
                context.Response.StatusCode = context.Request.HttpMethod == "POST" ? 200 : 404;
                context.Response.Close();
            }
        });
        await using var relay = CreateRuntime(hub);
        await relay.RefreshAsync(hub.ReadRelaySettings());
        await using var dalrara = new InterAppNamedPipeService("dalrara", uuid);
        await using var zvision = new InterAppNamedPipeService("zvision", uuid);
        dalrara.Start();
        // The posted target must keep lineIdx 2 and leave out locationIdx entirely.
        var payload = new InterAppVisionGroupResultPayload("G-1", 7, "P1", "mes-1", uuid, "zvision", "2025-01-02T03:04:05+09:00",
            new InterAppVisionRelayTargetPayload("S100", "F1", 1, 2, 3, null),
            [new(1, "A", "Detected"), new(2, "B", "Detected"), new(3, "", "Unread")]);

        Assert.True(await zvision.TrySendAsync("dalrara", "app.vision.group.result", payload));

        var (path, body) = await posted.Task.WaitAsync(Timeout);
        Assert.Equal("/api/relay/send/", path);
        var root = JsonDocument.Parse(body).RootElement;
        Assert.Equal("vision_group_result", root.GetProperty("messageType").GetString());
        Assert.Equal("G-1", root.GetProperty("payload").GetProperty("groupId").GetString());
        Assert.Equal(3, root.GetProperty("payload").GetProperty("results").GetArrayLength());
        Assert.Equal("S100", root.GetProperty("target").GetProperty("sitecode").GetString());
        Assert.Equal(2, root.GetProperty("target").GetProperty("lineIdx").GetInt32());
        Assert.False(root.GetProperty("target").TryGetProperty("locationIdx", out _));
    }

    private static int SaveRelaySetting(LocalAppConfigStore store, string uuid)
    {
        // Binds port 0 and releases the port so the HttpListener, and the ws URL saved below, can
        // use it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        // The socket URL and the send API share this host and port, which is why one listener
        // serves both.
        store.SaveWebSocketSettings(uuid, [new LocalWebSocketClientEntry(0, "relay", "dalrara", "", $"ws://127.0.0.1:{port}/relay/client", false, true, 1)]);
        return port;
    }

    private static HttpListener StartListener(int port)
    {
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        return listener;
    }

    private static DalraRaRelayClientRuntime CreateRuntime(DalraRaHub hub)
    {
        return new DalraRaRelayClientRuntime(hub.BuildRelayRegistration, hub.ResolveRelaySocketAsync, hub.ForwardLaserMarkedAsync, hub.LogNotifyAsync, hub.Log, () => "DalraRa-Test");
    }

    private static Task SendTextAsync(WebSocket socket, string text)
    {
        return socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).WaitAsync(Timeout);
    }
}
