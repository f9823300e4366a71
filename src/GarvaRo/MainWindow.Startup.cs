/*
 * Runs GarvaRo's startup work: it decides from the server's update history whether a forced update
 * must block startup, starts the bundled LordaDor and DalraRa executables, asks DalraRa over the
 * inter-app pipe to prepare and waits for its reply, and drives the startup overlay.
 * RequestAgentsPreparationAsync and DispatchAgentsPrepareResult share the pending message id and
 * completion source, so a reply is only accepted while a request is outstanding.
 * ShowStartupOverlayAsync stores which action each overlay button stands for.
 * WaitForStartupOverlayActionAsync must create its completion source before
 * HandleStartupOverlayActionAsync runs, or the chosen action reaches no waiter.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Ralmenix.Shared;

namespace GarvaRo;

public partial class MainWindow
{
    /// <summary>
    /// The newest published item of the update history decides: it forces an update only when it is
    /// marked forced and is newer than this build. No answer from the server is a server-unavailable
    /// failure, which lets startup go on; an answer that cannot be read blocks it.
    /// </summary>
    private async Task<WindowsForceUpdateEvaluationResult> EvaluateStartupForceUpdateAsync()
    {
        var installedVersion = new WindowsInstalledVersionInfo(App.ClientVersion, null);
        string responseText;
        try
        {
            // The shutdown token cancels this request when the app closes, and that cancellation
            // arrives as TaskCanceledException, which is handled like a network error.
            responseText = await HttpClient.GetStringAsync(AppServerBaseUrl + ApiRouteCatalog.ClientUpdateHistoryPath, shutdownCancellationTokenSource.Token);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException)
        {
            // The true second flag marks the server as unavailable, which lets startup continue;
            // the exception text becomes the message.
            return new WindowsForceUpdateEvaluationResult(false, true, false, exception.Message, installedVersion, null);
        }

        var publishedItems = new List<WindowsPublishedUpdateItem>();
        try
        {
            using var document = JsonDocument.Parse(responseText);
            // A missing or non-array "items" leaves the list empty, so the evaluation still
            // succeeds but finds no latest item and forces nothing.
            if (document.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            {
                foreach (var item in items.EnumerateArray().Where(item => ReadUpdateHistoryFlag(item, "is_published")))
                {
                    // A version_code that is not a JSON number becomes null. A number that does
                    // not fit an int (such as 1.5) throws FormatException, and a non-string
                    // app_version throws InvalidOperationException; both are caught below.
                    publishedItems.Add(new WindowsPublishedUpdateItem(
                        item.TryGetProperty("app_version", out var appVersion) ? appVersion.GetString() : null,
                        item.TryGetProperty("version_code", out var versionCode) && versionCode.ValueKind == JsonValueKind.Number ? versionCode.GetInt32() : null,
                        ReadUpdateHistoryFlag(item, "force_update")));
                }
            }
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or FormatException)
        {
            // Unlike the request failure above, the server-unavailable flag is false here, so an
            // unreadable answer blocks startup.
            return new WindowsForceUpdateEvaluationResult(false, false, false, "업데이트 서버 응답을 읽지 못했습니다. " + exception.Message, installedVersion, null);
        }

        // Items without a version code count as int.MinValue and sort last, and equal codes fall
        // back to the parsed app version. Example: {code 12, "1.2.0"} beats {code null, "2.0.0"}.
        var latestItem = publishedItems
            .OrderByDescending(item => item.VersionCode ?? int.MinValue)
            .ThenByDescending(item => TryParseApplicationVersion(item.AppVersion))
            .FirstOrDefault();
        // Only the newest item matters: if it is not forced, an older forced item is ignored, and
        // a forced item not newer than this build forces nothing.
        var isForceUpdateRequired = latestItem is { ForceUpdate: true } && IsPublishedUpdateNewerThanInstalled(installedVersion, latestItem);
        return new WindowsForceUpdateEvaluationResult(true, false, isForceUpdateRequired, null, installedVersion, latestItem);
    }

    /// <summary>
    /// The flag is on for JSON true and for the texts "1", "Y" and "true" in any case.
    /// </summary>
    private static bool ReadUpdateHistoryFlag(JsonElement item, string propertyName)
    {
        // ToString gives "True" for JSON true and the raw text for strings and numbers, so true,
        // 1, "y" and "TRUE" all pass, while false, 0, "N" or a missing property fail.
        return item.TryGetProperty(propertyName, out var flag)
            && flag.ToString().Trim().ToUpperInvariant() is "1" or "Y" or "TRUE";
    }

    /// <summary>
    /// Starts LordaDor in force-update mode (--force-update) and shows an overlay that offers only
    /// the exit.
    /// </summary>
    private async Task HandleRequiredForceUpdateAsync(WindowsForceUpdateEvaluationResult evaluation)
    {
        // A failed launch (missing file or a start error) still shows the overlay, with the launch
        // message as its detail.
        var launchResult = StartBundledExecutable(LordaDorExecutableFileName, LordaDorForceUpdateArgument);
        AppendOperationalLog(
            launchResult.success ? "INFO" : "ERROR",
            $"강제 업데이트가 필요합니다. TARGET_VERSION={evaluation.LatestPublishedUpdate?.AppVersion ?? "-"}, {launchResult.message}",
            launchResult.success ? Brushes.LightSkyBlue : Brushes.IndianRed);
        // The bar shows full and steady, only the Exit button is visible, and the secondary action
        // is None.
        await ShowStartupOverlayAsync(
            "강제 업데이트가 필요합니다.",
            launchResult.success ? "LordaDor에서 업데이트를 진행합니다." : launchResult.message,
            100d,
            false,
            true,
            "종료",
            StartupOverlayAction.Exit,
            false,
            string.Empty,
            StartupOverlayAction.None,
            Visibility.Visible,
            StartupOverlayDefaultTitle,
            false);
    }

    /// <summary>
    /// Starts the bundled DalraRa as App does at startup; a missing DalraRa.exe is logged once.
    /// </summary>
    private Task EnsureDalraRaRunningAsync()
    {
        var dalraRaPath = Path.Combine(AppContext.BaseDirectory, DalraRaExecutableFileName);
        // The flag limits the warning to one log line however often this runs; the launch below is
        // attempted either way.
        if (!File.Exists(dalraRaPath) && !hasLoggedMissingDalraRaExecutable)
        {
            hasLoggedMissingDalraRaExecutable = true;
            AppendOperationalLog("WARNING", $"{DalraRaExecutableFileName} 파일을 찾지 못했습니다. {dalraRaPath}", Brushes.Goldenrod);
        }

        // The work here is synchronous, so a completed task is returned.
        App.TryLaunchBundledDalraRaIfNeeded();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The pending id and completion source are set before each send, so a reply that arrives
    /// before the send returns still completes the wait. A failed send is retried until
    /// AgentsPrepareRequestTimeout; a send that never got through or a reply that never came gives
    /// a failed result, and cancellation gives null.
    /// </summary>
    private async Task<InterAppPrepareResultPayload?> RequestAgentsPreparationAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Each pipe initialization is given only the time left until this deadline.
            var deadline = KstTime.Now.Add(AgentsPrepareRequestTimeout);
            // RunContinuationsAsynchronously keeps TrySetResult in DispatchAgentsPrepareResult
            // from running this method's continuation inline on the caller's thread.
            var completionSource = new TaskCompletionSource<InterAppPrepareResultPayload>(TaskCreationOptions.RunContinuationsAsynchronously);
            var sent = false;
            while (!sent && KstTime.Now < deadline)
            {
                if (await App.EnsureInterAppPipeInitializedAsync(deadline - KstTime.Now, cancellationToken) && App.InterAppPipe is { } pipe)
                {
                    var message = InterAppMessage.Create(RalmenixAppIds.GarvaRo, RalmenixAppIds.DalraRa, InterAppMessageTypes.AppPrepareRequest, JsonSerializer.Serialize(InterAppPrepareRequestPayload.Create(RalmenixAppIds.GarvaRo)));
                    // Each retry creates a new message id and overwrites the pending one, so a
                    // late reply to an earlier attempt no longer matches, while the same
                    // completion source is reused.
                    pendingAgentsPrepareRequestMessageId = message.MessageId;
                    agentsPrepareCompletionSource = completionSource;
                    sent = await pipe.TrySendAsync(message, cancellationToken);
                }

                if (!sent)
                {
                    // A cancelled delay throws OperationCanceledException, which ends in the null
                    // result.
                    await Task.Delay(AgentsPrepareRequestRetryDelay, cancellationToken);
                }
            }

            if (!sent)
            {
                return InterAppPrepareResultPayload.Create(RalmenixAppIds.DalraRa, false, "DalraRa에 준비 요청을 전달하지 못했습니다.");
            }

            // The response timeout starts only after a send succeeded. If the token is cancelled,
            // the delay completes cancelled, wins WhenAny, and the next line throws.
            var completedTask = await Task.WhenAny(completionSource.Task, Task.Delay(AgentsPrepareResponseTimeout, cancellationToken));
            cancellationToken.ThrowIfCancellationRequested();
            // Reading Result does not block because that task has already completed.
            return completedTask == completionSource.Task
                ? completionSource.Task.Result
                : InterAppPrepareResultPayload.Create(RalmenixAppIds.DalraRa, false, "DalraRa 준비 응답을 받지 못했습니다.");
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }

    internal void DispatchAgentsPrepareResult(InterAppMessage message, InterAppPrepareResultPayload payload)
    {
        // Ordinal matching of ReplyToMessageId drops replies to other or older requests, and
        // TrySetResult ignores any reply after the first.
        if (pendingAgentsPrepareRequestMessageId is not null
            && string.Equals(message.ReplyToMessageId, pendingAgentsPrepareRequestMessageId, StringComparison.Ordinal))
        {
            agentsPrepareCompletionSource?.TrySetResult(payload);
        }
    }

    /// <summary>
    /// isProgressActive shows a running bar instead of the percentage. The last flag is false at
    /// every call and changes nothing.
    /// </summary>
    private Task ShowStartupOverlayAsync(
        string message,
        string detail,
        double progressPercent,
        bool isProgressActive,
        bool showPrimaryAction,
        string primaryActionText,
        StartupOverlayAction primaryAction,
        bool showSecondaryAction,
        string secondaryActionText,
        StartupOverlayAction secondaryAction,
        Visibility overlayVisibility,
        string title,
        bool unusedFlag)
    {
        // InvokeAsync moves the update onto the UI thread, so callers on any thread can await the
        // returned task until the controls are set.
        return Dispatcher.InvokeAsync(() =>
        {
            StartupOverlayTitleText.Text = title;
            StartupMessageText.Text = message;
            StartupDetailText.Text = detail;
            // While indeterminate, the bar animates and the Value set below is not displayed.
            StartupProgressBar.IsIndeterminate = isProgressActive;
            StartupProgressBar.Value = progressPercent;
            StartupActionButton.Content = primaryActionText;
            StartupActionButton.Visibility = showPrimaryAction ? Visibility.Visible : Visibility.Collapsed;
            StartupSecondaryActionButton.Content = secondaryActionText;
            StartupSecondaryActionButton.Visibility = showSecondaryAction ? Visibility.Visible : Visibility.Collapsed;
            // These fields record the action each button stands for, and they change together with
            // the button texts.
            primaryStartupOverlayAction = primaryAction;
            secondaryStartupOverlayAction = secondaryAction;
            StartupOverlay.Visibility = overlayVisibility;
        }).Task;
    }

    private Task ShowStartupConnectionFailureOverlayAsync()
    {
        // The connection failure overlay offers a retry as the primary button and the exit as the
        // secondary.
        return ShowStartupOverlayAsync(
            StartupOverlayConnectionFailureMessage,
            string.Empty,
            100d,
            false,
            true,
            "다시 연결 확인",
            StartupOverlayAction.CheckAgain,
            true,
            "종료",
            StartupOverlayAction.Exit,
            Visibility.Visible,
            StartupOverlayConnectionFailureTitle,
            false);
    }

    private Task WaitForStartupOverlayActionAsync()
    {
        // Each call replaces the previous source, and a waiter on the old one stays pending.
        // Without RunContinuationsAsynchronously, the waiter can resume inline inside TrySetResult
        // in HandleStartupOverlayActionAsync.
        startupOverlayActionCompletionSource = new TaskCompletionSource<StartupOverlayAction>();
        return startupOverlayActionCompletionSource.Task;
    }

    private async Task HandleStartupOverlayActionAsync(StartupOverlayAction action)
    {
        // The waiter gets the action before it is carried out. A second click cannot change an
        // already completed result, and None falls through the switch.
        startupOverlayActionCompletionSource?.TrySetResult(action);
        switch (action)
        {
            case StartupOverlayAction.Exit:
                RequestApplicationShutdown();
                break;
            case StartupOverlayAction.Restart:
                RestartApplication();
                break;
            case StartupOverlayAction.CheckAgain:
                // A retry runs the whole startup sequence again from the beginning.
                await RunStartupSequenceAsync();
                break;
        }
    }

    private void RequestApplicationShutdown()
    {
        // The flag is set before the browser workspace is disposed and shutdown begins.
        isApplicationShutdownRequested = true;
        DisposeMainBrowserWorkspace();
        Application.Current.Shutdown();
    }

    internal void ShowEnvironmentReloadNotice(InterAppEnvironmentReloadedPayload payload)
    {
        AppJsDialogHandler.ShowAlert(this, "접속 환경 변경", payload.Message);
        AppendOperationalLog("INFO", $"접속 환경이 변경되어 다시 시작합니다. site_server_url={payload.SiteServerUrl}, 화면 모드={payload.WebMode}", Brushes.LightSkyBlue);
        // The task is discarded, so exceptions from this forced reload are not observed here.
        _ = RunStartupSequenceAsync(forceReload: true);
    }

    private string ResolvePreparedStartupSiteServerUrl()
    {
        // A blank prepared URL falls through to the stored site_server_url, which is normalized.
        // The prepared value is returned unnormalized.
        return !string.IsNullOrWhiteSpace(preparedSiteServerUrl)
            ? preparedSiteServerUrl
            : NormalizeStartupBaseUrl(credentialStore.TryGetAppConfig(SiteServerUrlConfigKey));
    }

    private string ResolveDefaultStartupAddress()
    {
        return ResolvePreparedStartupSiteServerUrl();
    }

    private string ResolveStartupAddress()
    {
        return ResolveDefaultStartupAddress();
    }

    private string GetConfiguredWebMode()
    {
        return preparedWebMode;
    }

    /// <summary>
    /// A value without an http or https scheme gets https:// (the startup check retries it over
    /// http); a trailing slash is dropped, and blank stays empty.
    /// </summary>
    private static string NormalizeStartupBaseUrl(string? rawUrl)
    {
        var url = (rawUrl ?? string.Empty).Trim().TrimEnd('/');
        if (url.Length == 0 || StartsWithHttpOrHttpsScheme(url))
        {
            return url;
        }

        return "https://" + url;
    }

    private static string NormalizeWebMode(string? rawWebMode)
    {
        // Example: " mobile " becomes "MOBILE", and null becomes empty.
        return (rawWebMode ?? string.Empty).Trim().ToUpperInvariant();
    }

    private async Task<ConnectivityCheckResult> CheckExternalInternetAsync(Uri probeUri)
    {
        try
        {
            // ResponseHeadersRead completes once the headers arrive, without downloading the body,
            // and disposing the response releases it. Any exception, cancellation included, yields
            // a failure with no status code.
            using var response = await HttpClient.GetAsync(probeUri, HttpCompletionOption.ResponseHeadersRead, shutdownCancellationTokenSource.Token);
            return new ConnectivityCheckResult(response.IsSuccessStatusCode, (int)response.StatusCode, null);
        }
        catch (Exception exception)
        {
            return new ConnectivityCheckResult(false, null, exception.Message);
        }
    }

    /// <summary>
    /// buildPackage is false at every call and no argument for it is known, so LordaDor starts
    /// without one.
    /// </summary>
    private (bool success, string message) LaunchLordaDor(bool buildPackage)
    {
        // The buildPackage argument is not forwarded, so LordaDor starts with empty arguments.
        return StartBundledExecutable(LordaDorExecutableFileName);
    }

    /// <summary>
    /// DalraRa opens no window, so it is started only when no DalraRa runs from this folder.
    /// </summary>
    private Task<(bool success, string message)> LaunchOrActivateDalraRaAsync()
    {
        // The running check compares the full path in this folder, and the result is computed
        // synchronously and wrapped in a task.
        return Task.FromResult(App.IsExecutableAlreadyRunning(Path.Combine(AppContext.BaseDirectory, DalraRaExecutableFileName))
            ? (true, "DalraRa가 이미 실행 중입니다.")
            : StartBundledExecutable(DalraRaExecutableFileName));
    }

    /// <summary>
    /// Starts an executable that ships beside GarvaRo.exe; the message tells what happened.
    /// </summary>
    private static (bool success, string message) StartBundledExecutable(string fileName, string arguments = "")
    {
        // The executable is looked up in the application base directory, beside GarvaRo.exe.
        var executablePath = Path.Combine(AppContext.BaseDirectory, fileName);
        if (!File.Exists(executablePath))
        {
            return (false, $"{fileName} 파일을 찾지 못했습니다. {executablePath}");
        }

        try
        {
            // UseShellExecute starts the process through the shell, and the working directory is
            // the base folder so the child resolves its relative files there. The Process object
            // is not kept.
            Process.Start(new ProcessStartInfo
            {
                FileName = executablePath,
                Arguments = arguments,
                UseShellExecute = true,
                WorkingDirectory = AppContext.BaseDirectory
            });
            return (true, $"{fileName}을(를) 실행했습니다.");
        }
        catch (Exception exception)
        {
            // A start failure returns the exception message instead of throwing.
            return (false, $"{fileName} 실행에 실패했습니다. {exception.Message}");
        }
    }
}
