using System;
using System.Threading.Tasks;
using System.Windows;

namespace Ralmenix.Shared;

/// <summary>
/// The pipe of a WPF app that only announces itself and sends to DalraRa; it handles no inbound
/// message.
/// </summary>
internal sealed class InterAppWpfPipeHost : IDisposable
{
    private readonly string appId;

    public InterAppWpfPipeHost(Application application, string appId, string appName)
    {
        this.appId = appId;
    }

    public string LocalDeviceGuid { get; private set; } = string.Empty;

    public InterAppNamedPipeService? Pipe { get; private set; }

    public void Start()
    {
        // The device id is read or created before the pipe is built, because the pipe is
        // constructed with it.
        LocalDeviceGuid = new LocalAppConfigStore().GetOrCreateUppercaseUuid("device_uuid");
        Pipe = new InterAppNamedPipeService(appId, LocalDeviceGuid);
        Pipe.Start();
    }

    public Task<bool> SendStartupAnnouncementAsync()
    {
        return TrySendToDalraRaAsync(InterAppMessageTypes.AppStartup, InterAppStartupPayload.Create(appId));
    }

    public Task<bool> TrySendToDalraRaAsync(string messageType, object? payload = null)
    {
        // Before Start, or after Dispose, Pipe is null and the send completes with false instead
        // of throwing.
        return Pipe?.TrySendAsync(RalmenixAppIds.DalraRa, messageType, payload) ?? Task.FromResult(false);
    }

    public void Dispose()
    {
        // Blocks until the async dispose finishes. Clearing Pipe afterwards makes any later send
        // report false.
        Pipe?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        Pipe = null;
    }
}
