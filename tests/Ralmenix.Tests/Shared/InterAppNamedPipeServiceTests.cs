using System.Collections.Concurrent;
using Ralmenix.Shared;
using Xunit;

namespace Ralmenix.Tests.Shared;

public class InterAppNamedPipeServiceTests
{
    [Fact]
    public async Task Message_reaches_the_target_app_with_its_ids_and_raises_both_events()
    {
        // Both peers share one device GUID; a new GUID per test keeps these services apart from
        // others running at the same time.
        var deviceGuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
        await using var dalrara = new InterAppNamedPipeService("dalrara", deviceGuid);
        await using var lordador = new InterAppNamedPipeService("lordador", deviceGuid);
        // Continuations run asynchronously, so the awaiting test does not resume inline on the
        // thread that raises MessageReceived.
        var received = new TaskCompletionSource<InterAppMessageReceivedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        var processWide = new ConcurrentBag<InterAppMessageReceivedEventArgs>();
        var lordadorReceived = 0;
        dalrara.MessageReceived += (_, e) => received.TrySetResult(e);
        lordador.MessageReceived += (_, _) => Interlocked.Increment(ref lordadorReceived);
        EventHandler<InterAppMessageReceivedEventArgs> processHandler = (_, e) => processWide.Add(e);
        InterAppNamedPipeService.ProcessMessageReceived += processHandler;
        try
        {
            dalrara.Start();
            lordador.Start();
            // The caller-chosen MessageId and the reply-to id must arrive unchanged.
            var message = InterAppMessage.Create(
                "lordador",
                "dalrara",
                "app.startup",
                System.Text.Json.JsonSerializer.Serialize(InterAppStartupPayload.Create("lordador")),
                replyToMessageId: "reply-to-1") with { MessageId = "caller-chosen-id" };

            Assert.True(await lordador.TrySendAsync(message));

            var args = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("caller-chosen-id", args.Message.MessageId);
            Assert.Equal("reply-to-1", args.Message.ReplyToMessageId);
            Assert.Equal("lordador", args.Message.DeserializePayload<InterAppStartupPayload>()!.AppId);
            // The process-wide event may be raised after the instance event, so there is a short
            // wait before counting it.
            await Task.Delay(100);
            Assert.Single(processWide, e => e.Message.MessageId == "caller-chosen-id");
            // Both events get the same args object.
            Assert.Same(args, processWide.Single(e => e.Message.MessageId == "caller-chosen-id"));
            // The sender's own MessageReceived must not fire for its outgoing message.
            Assert.Equal(0, lordadorReceived);
        }
        finally
        {
            // The static event outlives this test; unhooking it keeps later messages out of this
            // bag.
            InterAppNamedPipeService.ProcessMessageReceived -= processHandler;
        }
    }

    [Fact]
    public async Task Messages_sent_one_after_another_are_raised_in_send_order()
    {
        var deviceGuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
        await using var garvaro = new InterAppNamedPipeService("garvaro", deviceGuid);
        await using var dalrara = new InterAppNamedPipeService("dalrara", deviceGuid);
        var received = new ConcurrentQueue<string>();
        garvaro.MessageReceived += (_, e) => received.Enqueue(e.Message.DeserializePayload<InterAppScannerInputPayload>()!.Value);
        garvaro.Start();

        // 30 sends, each awaited before the next, must be raised in the same order.
        var sentValues = Enumerable.Range(1, 30).Select(number => "SCAN-" + number).ToArray();
        foreach (var value in sentValues)
        {
            Assert.True(await dalrara.TrySendAsync("garvaro", "app.scanner.input", InterAppScannerInputPayload.Create(value, "test")));
        }

        // Waits at most 250 × 20 ms = 5 s.
        for (var wait = 0; wait < 250 && received.Count < sentValues.Length; wait++)
        {
            await Task.Delay(20);
        }

        Assert.Equal(sentValues, received.ToArray());
    }

    [Fact]
    public async Task Send_to_an_app_without_listener_returns_false_and_dispose_is_fast()
    {
        // Nothing named "garvaro" listens under this GUID, so the send finds no listener.
        var service = new InterAppNamedPipeService("sytavex", Guid.NewGuid().ToString("D"));
        service.Start();

        // The send must give up within 5 s rather than wait on a connect.
        Assert.False(await service.TrySendAsync("garvaro", "app.shutdown.request").WaitAsync(TimeSpan.FromSeconds(5)));

        var dispose = service.DisposeAsync().AsTask();
        // Disposing a started service must finish within 300 ms.
        Assert.Same(dispose, await Task.WhenAny(dispose, Task.Delay(300)));
    }
}
