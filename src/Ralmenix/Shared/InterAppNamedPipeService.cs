using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ralmenix.Shared;

/// <summary>
/// The inbound pipe of one app and the sender to the other apps on this device. Each app listens
/// on "Ralmenix.{DEVICEGUID}.{appid}"; a sender names only the target app id, so both sides must
/// share the device GUID of local.db. Wire: one connection per message, one UTF-8 line holding the
/// JSON of an InterAppMessage.
/// </summary>
internal sealed class InterAppNamedPipeService : IAsyncDisposable
{
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(1);
    private static readonly UTF8Encoding Utf8NoBom = new(false);
    private readonly string localAppId;
    private readonly string localDeviceGuid;
    private readonly CancellationTokenSource stopSource = new();
    private SynchronizationContext? receiveContext;
    private Task? acceptLoop;

    public InterAppNamedPipeService(string localAppId, string localDeviceGuid)
    {
        this.localAppId = localAppId;
        this.localDeviceGuid = localDeviceGuid;
    }

    public event EventHandler<InterAppMessageReceivedEventArgs>? MessageReceived;

    /// <summary>
    /// Raised for every message received by any instance in this process.
    /// </summary>
    public static event EventHandler<InterAppMessageReceivedEventArgs>? ProcessMessageReceived;

    public void Start()
    {
        // Handlers run on the caller's context (the UI thread in the apps) when there is one.
        receiveContext = SynchronizationContext.Current;
        // The first instance listens before Start returns, so a send right after Start connects.
        var pipeName = BuildPipeName(localDeviceGuid, localAppId);
        var server = CreateServer(pipeName);
        acceptLoop = Task.Run(() => AcceptLoopAsync(server, pipeName, stopSource.Token));
    }

    public Task<bool> TrySendAsync(
        string toAppId,
        string messageType,
        object? payload = null,
        CancellationToken cancellationToken = default)
    {
        var payloadJson = payload is null ? null : JsonSerializer.Serialize(payload, payload.GetType());
        return TrySendAsync(InterAppMessage.Create(localAppId, toAppId, messageType, payloadJson), cancellationToken);
    }

    /// <summary>
    /// True when the target app's pipe accepted the message, not when the target processed it.
    /// </summary>
    public async Task<bool> TrySendAsync(InterAppMessage message, CancellationToken cancellationToken = default)
    {
        try
        {
            await using var client = new NamedPipeClientStream(
                ".",
                BuildPipeName(localDeviceGuid, message.ToAppId),
                PipeDirection.Out,
                PipeOptions.Asynchronous);
            await client.ConnectAsync(ConnectTimeout, cancellationToken).ConfigureAwait(false);
            var line = Utf8NoBom.GetBytes(JsonSerializer.Serialize(message) + "\n");
            await client.WriteAsync(line, cancellationToken).ConfigureAwait(false);
            await client.FlushAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (Exception exception) when (exception is TimeoutException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public async ValueTask DisposeAsync()
    {
        stopSource.Cancel();
        if (acceptLoop != null)
        {
            try
            {
                await acceptLoop.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A loop that failed earlier has nothing left to stop.
            }
        }
    }

    private static string BuildPipeName(string deviceGuid, string appId)
    {
        return $"Ralmenix.{deviceGuid.Trim().ToUpperInvariant()}.{appId.Trim().ToLowerInvariant()}";
    }

    private async Task AcceptLoopAsync(NamedPipeServerStream server, string pipeName, CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                await server.WaitForConnectionAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (cancellationToken.IsCancellationRequested)
            {
                server.Dispose();
                return;
            }
            catch (IOException)
            {
                server.Dispose();
                server = CreateServer(pipeName);
                continue;
            }

            // The next instance listens before this connection is read; connections are read one
            // at a time, so messages are raised in the order their connections were accepted.
            var connected = server;
            server = CreateServer(pipeName);
            await ReadConnectionAsync(connected, cancellationToken).ConfigureAwait(false);
        }

        server.Dispose();
    }

    private static NamedPipeServerStream CreateServer(string pipeName)
    {
        return new NamedPipeServerStream(
            pipeName,
            PipeDirection.In,
            NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous);
    }

    private async Task ReadConnectionAsync(NamedPipeServerStream connection, CancellationToken cancellationToken)
    {
        await using (connection.ConfigureAwait(false))
        {
            using var reader = new StreamReader(connection, Utf8NoBom);
            try
            {
                while (await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false) is { } line)
                {
                    InterAppMessage? message;
                    try
                    {
                        message = JsonSerializer.Deserialize<InterAppMessage>(line);
                    }
                    catch (JsonException)
                    {
                        // A line that does not parse is dropped.
                        continue;
                    }

                    if (message != null)
                    {
                        Raise(new InterAppMessageReceivedEventArgs(message));
                    }
                }
            }
            catch (Exception exception) when (exception is IOException or OperationCanceledException)
            {
                // The sender went away or the service is stopping.
            }
        }
    }

    private void Raise(InterAppMessageReceivedEventArgs args)
    {
        void RaiseNow()
        {
            MessageReceived?.Invoke(this, args);
            ProcessMessageReceived?.Invoke(this, args);
        }

        if (receiveContext != null)
        {
            receiveContext.Post(_ => RaiseNow(), null);
        }
        else
        {
            RaiseNow();
        }
    }
}
