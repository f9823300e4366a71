using System.Collections.Concurrent;
using Ralmenix.Shared;
using Xunit;

namespace Ralmenix.Tests.Shared;

public class InterAppNamedPipeServiceTests
{
    [Fact]
    public async Task Message_reaches_the_target_app_with_its_ids_and_raises_both_events()
    {
        var deviceGuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
        await using var dalrara = new InterAppNamedPipeService("dalrara", deviceGuid);
        await using var lordador = new InterAppNamedPipeService("lordador", deviceGuid);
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
            await Task.Delay(100);
            Assert.Single(processWide, e => e.Message.MessageId == "caller-chosen-id");
            Assert.Same(args, processWide.Single(e => e.Message.MessageId == "caller-chosen-id"));
            Assert.Equal(0, lordadorReceived);
        }
        finally
        {
            InterAppNamedPipeService.ProcessMessageReceived -= processHandler;
        }
    }

    [Fact]
    public async Task MessageSending_handler_replaces_what_is_sent()
    {
        var deviceGuid = Guid.NewGuid().ToString("D").ToUpperInvariant();
        await using var dalrara = new InterAppNamedPipeService("dalrara", deviceGuid);
        await using var sender = new InterAppNamedPipeService("garvaro", deviceGuid);
        var received = new TaskCompletionSource<InterAppMessage>(TaskCreationOptions.RunContinuationsAsynchronously);
        dalrara.MessageReceived += (_, e) => received.TrySetResult(e.Message);
        sender.MessageSending += (_, e) => e.Message = e.Message with { MessageType = "app.replaced" };
        dalrara.Start();

        Assert.True(await sender.TrySendAsync("dalrara", "app.console.log", new { Text = "x" }));

        Assert.Equal("app.replaced", (await received.Task.WaitAsync(TimeSpan.FromSeconds(10))).MessageType);
    }

    [Fact]
    public async Task Send_to_an_app_without_listener_returns_false_and_dispose_is_fast()
    {
        var service = new InterAppNamedPipeService("sytavex", Guid.NewGuid().ToString("D"));
        service.Start();

        Assert.False(await service.TrySendAsync("garvaro", "app.shutdown.request").WaitAsync(TimeSpan.FromSeconds(5)));

        var dispose = service.DisposeAsync().AsTask();
        Assert.Same(dispose, await Task.WhenAny(dispose, Task.Delay(300)));
    }
}
