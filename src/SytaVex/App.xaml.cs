using System.Windows;
using Ralmenix.Shared;

namespace SytaVex;

public partial class App : Application
{
    private static readonly TimeSpan PipeDisposeWaitTimeout = TimeSpan.FromMilliseconds(300);
    private InterAppNamedPipeService? _pipe;

    internal static SytaVexAgentsClient? AgentsClient { get; private set; }
    internal static GarvaRoShutdownService? WorksShutdownService { get; private set; }

    /// <summary>
    /// Ready means only that DalraRa's pipe accepted the prepare request; no reply is awaited.
    /// </summary>
    internal static async Task<(bool IsReady, string Message)> EnsureDalraRaReadyAsync(CancellationToken cancellationToken)
    {
        if (AgentsClient == null)
        {
            return (false, "DalraRa 연결 서비스가 준비되지 않았습니다.");
        }

        return await AgentsClient.TryReachAgentsAsync(cancellationToken)
            ? (true, "DalraRa 연결 확인 완료")
            : (false, "DalraRa 연결 확인에 실패했습니다. DalraRa 실행 여부를 확인해 주세요.");
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        if (WpfDesignMode.IsDesignMode)
        {
            base.OnStartup(e);
            return;
        }

        // Everything is set before MainWindow exists, because its Loaded handler reads AgentsClient.
        var deviceGuid = new LocalAppConfigStore().GetOrCreateUppercaseUuid("device_uuid");
        _pipe = new InterAppNamedPipeService(RalmenixAppIds.SytaVex, deviceGuid);
        var client = new SytaVexAgentsClient(_pipe);
        AgentsClient = client;
        WorksShutdownService = new GarvaRoShutdownService(_pipe);
        _pipe.MessageReceived += (_, args) => client.HandleMessage(args.Message);
        _pipe.Start();

        base.OnStartup(e);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The wait is capped so a stuck pipe cannot hold up exit.
        _pipe?.DisposeAsync().AsTask().Wait(PipeDisposeWaitTimeout);
        base.OnExit(e);
    }
}
