using System.Text.Json;
using Ralmenix.Shared;
using SytaVex;
using Xunit;

namespace Ralmenix.Tests.SytaVex;

/// <summary>
/// The client runs on a "sytavex" pipe wired as App wires it; a second pipe in the test plays DalraRa.
/// </summary>
public class SytaVexAgentsClientTests
{
    [Fact]
    public async Task A_failed_laserData_reply_settles_both_phases()
    {
        // A failed reply with error code LASER_BUSY and no data.
        await using var peers = Peers.Start(payload =>
            InterAppBridgeResultPayload.Create(payload.Method, false, "laser busy", "LASER_BUSY", null!));

        // The operation has two phases; one failed reply must settle both Accepted and Completed
        // with the same code, so neither is left waiting.
        var operation = await peers.Client.SendDataAsync("1230007", "2D,TEXT", CancellationToken.None);

        Assert.Equal("LASER_BUSY", (await operation.Accepted.WaitAsync(TimeSpan.FromSeconds(10))).ErrorCode);
        Assert.Equal("LASER_BUSY", (await operation.Completed.WaitAsync(TimeSpan.FromSeconds(10))).ErrorCode);
    }

    [Fact]
    public async Task Runtime_context_reply_is_read_into_start_values()
    {
        // The reply data uses camelCase keys, and objName has spaces around it that come back
        // trimmed.
        await using var peers = Peers.Start(payload =>
            InterAppBridgeResultPayload.Create(payload.Method, true, "ok", string.Empty,
                """{"hasContext":true,"serialHead":"123","nextStartNo":7,"digits":4,"objName":" 2D,TEXT ","status":"READY","updatedAt":"x"}"""));

        var context = await peers.Client.GetRuntimeContextAsync(CancellationToken.None);

        Assert.True(context.IsSuccess);
        Assert.True(context.HasContext);
        Assert.Equal("2D,TEXT", context.ObjectName);
        // Head "123", next start 7 and 4 digits resolve to ("123", 7).
        Assert.True(SytaVexStartupValueResolver.TryResolve(context.SerialHead, context.NextStartNo, context.Digits, out var value));
        Assert.Equal(new SytaVexStartupValue("123", 7), value);
        // With 5 digits instead of 4, the same head and start no longer resolve.
        Assert.False(SytaVexStartupValueResolver.TryResolve(context.SerialHead, context.NextStartNo, 5, out _));
    }

    [Fact]
    public async Task Without_DalraRa_listening_calls_fail_at_once()
    {
        // The pipe is never started and no dalrara peer exists, so every call must fail with
        // DALRARA_PIPE_UNAVAILABLE rather than time out.
        await using var pipe = new InterAppNamedPipeService("sytavex", Guid.NewGuid().ToString("D").ToUpperInvariant());
        var client = new SytaVexAgentsClient(pipe);

        var connect = await client.ConnectAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
        var operation = await client.SendDataAsync("1230007", "2D,TEXT", CancellationToken.None);

        Assert.False(await client.TryReachAgentsAsync(CancellationToken.None));
        Assert.Equal("DALRARA_PIPE_UNAVAILABLE", connect.ErrorCode);
        // Completed settles within 1 s, so the send does not wait for a reply that cannot come.
        Assert.Equal("DALRARA_PIPE_UNAVAILABLE", (await operation.Completed.WaitAsync(TimeSpan.FromSeconds(1))).ErrorCode);
    }

    /// <summary>
    /// Owns a sytavex and a dalrara pipe on one device GUID and disposes both.
    /// </summary>
    private sealed class Peers : IAsyncDisposable
    {
        private readonly InterAppNamedPipeService sytavex;
        private readonly InterAppNamedPipeService dalrara;

        private Peers(InterAppNamedPipeService sytavex, InterAppNamedPipeService dalrara)
        {
            this.sytavex = sytavex;
            this.dalrara = dalrara;
            Client = new SytaVexAgentsClient(sytavex);
        }

        public SytaVexAgentsClient Client { get; }

        /// <summary>
        /// DalraRa answers every app.bridge.call with the given result, replying to the call's
        /// message id.
        /// </summary>
        public static Peers Start(Func<InterAppBridgeCallPayload, InterAppBridgeResultPayload> answer)
        {
            var deviceGuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
            var peers = new Peers(
                new InterAppNamedPipeService("sytavex", deviceGuid),
                new InterAppNamedPipeService("dalrara", deviceGuid));
            // Incoming messages reach the client through HandleMessage.
            peers.sytavex.MessageReceived += (_, args) => peers.Client.HandleMessage(args.Message);
            peers.dalrara.MessageReceived += async (_, args) =>
            {
                // Other message types get no reply.
                if (args.Message.MessageType != "app.bridge.call")
                {
                    return;
                }

                // The call's MessageId goes back as the reply-to id, which the client uses to
                // match the result to its pending call.
                await peers.dalrara.TrySendAsync(InterAppMessage.Create(
                    "dalrara",
                    "sytavex",
                    "app.bridge.result",
                    JsonSerializer.Serialize(answer(args.Message.DeserializePayload<InterAppBridgeCallPayload>()!)),
                    args.Message.MessageId));
            };
            // Both start only after the handlers are attached, so no message arrives unhandled.
            peers.sytavex.Start();
            peers.dalrara.Start();
            return peers;
        }

        public async ValueTask DisposeAsync()
        {
            await sytavex.DisposeAsync();
            await dalrara.DisposeAsync();
        }
    }
}
