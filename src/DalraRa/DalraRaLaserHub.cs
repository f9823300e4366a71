using System.Text.Json;
using Ralmenix.Shared;

namespace DalraRa;

/// <summary>
/// Answers the laser bridge methods of SytaVex and GarvaRo: one owning app at a time, DS frames to
/// the marker over the stored app call route, and the ready context, batches and items in
/// device_runtime.db. The DS reply answers the call; the MS reply after it completes a laserData
/// call or confirms the open batch.
/// </summary>
internal sealed class DalraRaLaserHub
{
    private readonly LocalAppConfigStore store;
    private readonly string deviceUuid;
    private readonly Func<InterAppMessage, Task<bool>> send;
    /// <summary>
    /// Tracks the one app that currently owns the laser and the laserData call waiting for its MS
    /// reply.
    /// </summary>
    private readonly DalraRaLaserControlOwnership ownership = new();
    private readonly DalraRaLaserRuntimeStore runtimeStore = new();
    /// <summary>
    /// Serializes EnsureSessionAsync so that concurrent calls cannot open two sessions.
    /// </summary>
    private readonly SemaphoreSlim sessionGate = new(1, 1);
    /// <summary>
    /// Guards pendingDataValue and openBatch, which the receive loop reads in CompleteMark.
    /// </summary>
    private readonly object syncRoot = new();
    private LaserTransportSession? session;
    /// <summary>
    /// The waiter for the next DS:OK or DS:ERR. The receive loop completes it and clears it.
    /// </summary>
    private TaskCompletionSource<string>? dsReply;
    private string? pendingDataValue;
    private (LaserRuntimeBatchRecord Batch, string[] Values)? openBatch;

    public DalraRaLaserHub(LocalAppConfigStore store, string deviceUuid, Func<InterAppMessage, Task<bool>> send)
    {
        this.store = store;
        this.deviceUuid = deviceUuid;
        this.send = send;
    }

    public async Task HandleBridgeCallAsync(InterAppMessage request, InterAppBridgeCallPayload call)
    {
        var from = request.FromAppId;
        // Forced release and the context read bypass ownership, so any app can use them while
        // another owns the laser.
        if (call.Method == "laserForceDis")
        {
            await ForceDisconnectAsync(request, call);
            return;
        }

        if (call.Method == "laserRuntimeContext")
        {
            var ctx = runtimeStore.GetReadyContext();
            var contextJson = JsonSerializer.Serialize(new
            {
                hasContext = ctx != null,
                serialHead = ctx?.SerialHead ?? string.Empty,
                nextStartNo = ctx?.NextStartNo ?? 0,
                digits = ctx?.Digits ?? 0,
                objName = ctx?.ObjName ?? string.Empty,
                status = ctx?.Status ?? string.Empty,
                updatedAt = ctx?.UpdatedAtUtc ?? string.Empty,
            });
            await ReplyAsync(request, call, true, "레이저 준비값을 읽었습니다.", string.Empty, contextJson);
            return;
        }

        // Every other method must hold or gain ownership. A refusal goes back with the decision's
        // error code, and nothing else runs.
        var decision = ownership.TryAcquire(from, call.Method, request.MessageId);
        if (!decision.IsAllowed)
        {
            await ReplyAsync(request, call, false, decision.Message, decision.ErrorCode, null);
            return;
        }

        var args = ParseArgs(call.PayloadJson);
        var (success, message, payloadJson) = call.Method switch
        {
            "laserConn" => await ConnectAsync(),
            "laserData" => await SendDataAsync(request, args),
            "laserDis" => Disconnect(from),
            "autonicsLaserStandby" => Standby(args),
            "autonicsLaserReady" => Ready(args),
            "autonicsLaserStart" => await StartAsync(),
            "autonicsLaserStop" => Stop(from),
            _ => (false, $"지원하지 않는 레이저 메서드입니다. METHOD={call.Method}", (string?)null),
        };
        if (!success)
        {
            // Only ownership gained by this call is given back, so an app that already owned the
            // laser keeps it after one failed call.
            ownership.ReleaseFailedAcquisition(from, decision.AcquiredNew);
        }

        await ReplyAsync(request, call, success, message, string.Empty, payloadJson);
    }

    private async Task<(bool, string, string?)> ConnectAsync()
    {
        var (opened, error) = await EnsureSessionAsync();
        return opened == null ? (false, error, null) : (true, "레이저에 연결되었습니다.", null);
    }

    /// <summary>
    /// SytaVex sends { value, objName } and GarvaRo { VALUE, OBJECT_NAME }; the value may be a
    /// string or a number, and the object names are comma separated (e.g. "2D,TEXT").
    /// </summary>
    private async Task<(bool, string, string?)> SendDataAsync(InterAppMessage request, JsonElement args)
    {
        var value = ReadText(args, "value");
        var objectName = ReadText(args, "objName");
        // The frame is built before the value is checked, so a missing object name is reported
        // ahead of a missing value.
        var ds = DalraRaLaserCommandBuilder.BuildDsCommand(
            SplitNames(objectName.Length > 0 ? objectName : ReadText(args, "OBJECT_NAME")),
            new[] { value });
        if (ds.FrameText.Length == 0)
        {
            return (false, "레이저 OBJECT_NAME이 없어 DS 명령을 만들 수 없습니다.", null);
        }

        if (string.IsNullOrWhiteSpace(value))
        {
            return (false, "레이저 VALUE가 없어 DS 명령을 만들 수 없습니다.", null);
        }

        var (opened, error) = await EnsureSessionAsync();
        if (opened == null)
        {
            return (false, error, null);
        }

        // The pending value is recorded before the write, so an MS reply following the DS:OK finds
        // it.
        ownership.MarkDirectDataPending(request.FromAppId, request.MessageId, value);
        lock (syncRoot)
        {
            pendingDataValue = value;
        }

        var token = await WriteAndWaitDsAsync(opened, ds.FrameText);
        // Any reply other than DS:OK, including a transport error message, drops the pending
        // value. The returned message is that token or error text.
        if (token != "DS:OK")
        {
            ownership.ClearFailedDirectData(request.FromAppId, request.MessageId);
            lock (syncRoot)
            {
                pendingDataValue = null;
            }
        }

        return (token == "DS:OK", token, null);
    }

    private (bool, string, string?) Disconnect(string from)
    {
        CloseSession();
        ownership.Release(from);
        return (true, "레이저 연결을 해제했습니다.", null);
    }

    /// <summary>
    /// SytaVex's only forced release is of GarvaRo's session (ForceDisconnectGarvaRoAsync). The
    /// app that lost the laser is told with a failed laserDis result.
    /// </summary>
    private async Task ForceDisconnectAsync(InterAppMessage request, InterAppBridgeCallPayload call)
    {
        // The reservation names GarvaRo as the app whose session may be taken. The decision
        // reports who owned the laser.
        var decision = ownership.TryReserveForceRelease(RalmenixAppIds.GarvaRo);
        if (!decision.IsAllowed)
        {
            await ReplyAsync(request, call, false, decision.Message, string.Empty, null);
            return;
        }

        try
        {
            CloseSession();
        }
        finally
        {
            // In finally, so the reservation ends even if closing the session throws.
            ownership.CompleteForceRelease();
        }

        // Only a different owner gets the notice. An app forcing its own release gets just the
        // reply below.
        if (!string.IsNullOrWhiteSpace(decision.OwnerAppId) &&
            !string.Equals(decision.OwnerAppId, request.FromAppId, StringComparison.OrdinalIgnoreCase))
        {
            // replyTo is null because this notice answers no request of the former owner.
            var notice = InterAppBridgeResultPayload.Create("laserDis", false, $"{request.FromAppId}에서 레이저 연결을 강제로 해제했습니다.", string.Empty, null!);
            await SendResultAsync(decision.OwnerAppId, notice, null);
        }

        await ReplyAsync(request, call, true, "레이저 연결을 강제로 해제했습니다.", string.Empty, null);
    }

    /// <summary>
    /// Starts a new active session with the serial settings; numbers may come as numbers or numeric
    /// strings, as the page passes them.
    /// </summary>
    private (bool, string, string?) Standby(JsonElement args)
    {
        // The route is resolved only to record its key, transport and detail. No connection is
        // opened here.
        var route = ResolveRoute(out _, out _);
        if (route == null)
        {
            return (false, "레이저 앱 라우트 설정을 찾을 수 없습니다.", null);
        }

        var startNo = ReadNumber(args, "START_NO");
        var createCount = ReadNumber(args, "CREATE_COUNT");
        var objName = ReadText(args, "OBJ_NAME");
        var names = SplitNames(objName);
        // A negative CREATE_COUNT counts as zero. The empty values only size the object bindings.
        var resolved = DalraRaLaserCommandBuilder.BuildDsCommand(names, Enumerable.Repeat(string.Empty, Math.Max(createCount, 0)).ToArray()).ObjectBindings;
        var now = KstTime.NowIsoString();
        // Standby replaces the whole ready context. The start and next numbers are both START_NO,
        // the status is "standby", and the remaining fields are empty or zero.
        runtimeStore.SaveReadyContext(new LaserReadyRuntimeContext(
            0, route.RouteKey, route.TargetTransport, route.TargetClientKey, route.TransportDetail,
            ReadText(args, "SERIAL_HEAD"), startNo, startNo, ReadNumber(args, "DIGITS"), createCount,
            objName, names, resolved, ReadText(args, "FILE_NAME"), "standby", string.Empty, string.Empty, string.Empty,
            0, Array.Empty<string>(), now, now));
        return (true, "레이저 대기값을 저장했습니다.", null);
    }

    private (bool, string, string?) Ready(JsonElement args)
    {
        var ctx = runtimeStore.GetReadyContext();
        if (ctx == null)
        {
            return (false, "레이저 대기값이 없습니다.", null);
        }

        // Ready keeps every standby value and sets only the marking mode, the status and the time.
        runtimeStore.SaveReadyContext(ctx with { LastMarkingMode = ReadText(args, "MARKING_MODE"), Status = "ready", UpdatedAtUtc = KstTime.NowIsoString() });
        return (true, "레이저 준비를 저장했습니다.", null);
    }

    /// <summary>
    /// Marks CreateCount serials from NextStartNo (e.g. head "A", 4 digits, 1 → "A0001") as one batch.
    /// NextStartNo moves on only when the marker reports MS:OK for the batch.
    /// </summary>
    private async Task<(bool, string, string?)> StartAsync()
    {
        var ctx = runtimeStore.GetReadyContext();
        if (ctx == null)
        {
            return (false, "레이저 대기값이 없습니다.", null);
        }

        // E.g. head "A", digits 4, NextStartNo 7, count 3 gives A0007, A0008, A0009. PadLeft never
        // shortens, so digits 2 with number 123 gives "A123".
        var values = Enumerable.Range(ctx.NextStartNo, Math.Max(ctx.CreateCount, 0))
            .Select(number => ctx.SerialHead + number.ToString().PadLeft(ctx.Digits, '0'))
            .ToArray();
        var ds = DalraRaLaserCommandBuilder.BuildDsCommand(ctx.ObjNames, values);
        if (ds.FrameText.Length == 0)
        {
            return (false, "레이저 OBJ_NAME 또는 CREATE_COUNT가 없어 DS 명령을 만들 수 없습니다.", null);
        }

        var (opened, error) = await EnsureSessionAsync();
        if (opened == null)
        {
            return (false, error, null);
        }

        // The batch row and openBatch exist before the write, so an MS reply right after DS:OK can
        // confirm this batch.
        var batch = runtimeStore.CreateBatch(ctx, ctx.LastMarkingMode, values);
        lock (syncRoot)
        {
            openBatch = (batch, values);
        }

        var token = await WriteAndWaitDsAsync(opened, ds.FrameText);
        // The token is handled under the lock, so CompleteMark cannot touch openBatch while it is
        // being kept or cleared.
        lock (syncRoot)
        {
            if (token == "DS:OK")
            {
                // The context is read again, because an MS reply may already have advanced
                // NextStartNo. The captured ctx is the fallback.
                runtimeStore.SaveReadyContext((runtimeStore.GetReadyContext() ?? ctx) with { LastBatchId = batch.BatchId, Status = "start", UpdatedAtUtc = KstTime.NowIsoString() });
                return (true, token, JsonSerializer.Serialize(new { serialValues = values }));
            }

            runtimeStore.MarkBatchError(batch.BatchId, token);
            openBatch = null;
            return (false, token, null);
        }
    }

    /// <summary>
    /// Stops the newest batch and deletes its unconfirmed items, so their numbers are issued again.
    /// </summary>
    private (bool, string, string?) Stop(string from)
    {
        // The whole stop runs under the lock, so an MS reply cannot confirm the batch halfway
        // through.
        lock (syncRoot)
        {
            var ctx = runtimeStore.GetReadyContext();
            if (ctx == null)
            {
                return (false, "레이저 대기값이 없습니다.", null);
            }

            runtimeStore.MarkLatestBatchStopped(ctx.SessionId);
            // Deleting the unconfirmed items while leaving NextStartNo unchanged means the next
            // start issues the same numbers again.
            runtimeStore.ClearStoppedPendingItems(ctx.SessionId);
            ownership.ClearPendingForOwner(from);
            pendingDataValue = null;
            openBatch = null;
            runtimeStore.SaveReadyContext((runtimeStore.GetReadyContext() ?? ctx) with { Status = "stop", UpdatedAtUtc = KstTime.NowIsoString() });
            return (true, "레이저 마킹을 중지했습니다.", null);
        }
    }

    /// <summary>
    /// The first enabled app call route whose target client key names a stored TCP client (ip and
    /// port) or, failing that, a stored serial port.
    /// </summary>
    private LaserTransportRouteResolution? ResolveRoute(out LocalTcpClientEntry? tcp, out LocalSerialFeatureEntry? serial)
    {
        // The TCP entry is checked first. When both lists hold the route's key, the TCP entry and
        // its ip:port win.
        var tcpEntries = store.GetTcpClientSettings(deviceUuid);
        var serialEntries = store.GetSerialSettings(deviceUuid);
        foreach (var route in store.GetAppCallRoutes(deviceUuid).Where(route => route.IsEnabled))
        {
            tcp = tcpEntries.FirstOrDefault(entry => string.Equals(entry.ClientKey, route.TargetClientKey, StringComparison.OrdinalIgnoreCase));
            serial = serialEntries.FirstOrDefault(entry => string.Equals(entry.ClientKey, route.TargetClientKey, StringComparison.OrdinalIgnoreCase));
            if (tcp != null || serial != null)
            {
                return new LaserTransportRouteResolution(
                    route.RouteLabel,
                    route.TargetTransport,
                    route.TargetClientKey,
                    tcp != null ? $"{tcp.IpAddress}:{tcp.Port}" : serial!.ComPort);
            }
        }

        tcp = null;
        serial = null;
        return null;
    }

    /// <summary>
    /// Returns the open session, or opens one over the resolved route and starts reading its
    /// replies; on failure the session is null and the message says why.
    /// </summary>
    private async Task<(LaserTransportSession? Session, string Error)> EnsureSessionAsync()
    {
        // Waits without a timeout. The gate is released in finally on every path.
        await sessionGate.WaitAsync();
        try
        {
            if (session != null)
            {
                return (session, string.Empty);
            }

            var route = ResolveRoute(out var tcp, out var serial);
            if (route == null)
            {
                return (null, "레이저 앱 라우트 설정을 찾을 수 없습니다.");
            }

            LaserTransportSession opened;
            try
            {
                // A port that is not an integer makes int.Parse throw, and the catch below reports
                // that as a connection failure.
                opened = tcp != null
                    ? await LaserTransportSession.ConnectTcpAsync(route, tcp.IpAddress, int.Parse(tcp.Port), CancellationToken.None)
                    : LaserTransportSession.OpenSerial(route, serial!);
            }
            catch (Exception exception)
            {
                return (null, $"레이저 연결에 실패했습니다. {route.TransportDetail}: {exception.Message}");
            }

            // The session is stored only after the connection succeeded, so a failure leaves no
            // half-open session.
            session = opened;
            runtimeStore.UpdateSessionConnectionState("connected", string.Empty);
            // The receive loop is not awaited. It runs until the link ends, then clears the
            // session in RunSessionAsync.
            _ = RunSessionAsync(opened);
            return (opened, string.Empty);
        }
        finally
        {
            sessionGate.Release();
        }
    }

    private async Task RunSessionAsync(LaserTransportSession opened)
    {
        await opened.RunReceiveLoopAsync(OnResponse, CancellationToken.None);
        // A link that ended by itself is cleared here; CloseSession has already cleared its own.
        if (Interlocked.CompareExchange(ref session, null, opened) == opened)
        {
            opened.Dispose();
            runtimeStore.UpdateSessionConnectionState("disconnected", string.Empty);
        }
    }

    private void CloseSession()
    {
        // Exchange lets only one of CloseSession and RunSessionAsync take and dispose a given
        // session.
        Interlocked.Exchange(ref session, null)?.Dispose();
        lock (syncRoot)
        {
            pendingDataValue = null;
        }

        runtimeStore.UpdateSessionConnectionState("disconnected", string.Empty);
    }

    private async Task<string> WriteAndWaitDsAsync(LaserTransportSession opened, string frameText)
    {
        // Asynchronous continuations keep the caller awaiting the reply from resuming on the
        // receive loop inside OnResponse.
        var waiter = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The waiter is published before the write, so a reply arriving quickly is not missed.
        Volatile.Write(ref dsReply, waiter);
        try
        {
            await opened.WriteAsync(frameText, CancellationToken.None);
        }
        catch (Exception exception)
        {
            // The error text is returned as the token. It is never "DS:OK", so the caller treats
            // it as a failure.
            return $"레이저 전송에 실패했습니다. {exception.Message}";
        }

        return await waiter.Task;
    }

    private void OnResponse(string text)
    {
        // Upper-casing lets replies in any letter case match the tokens below.
        var token = LaserTransportSession.NormalizeCommandIntermediateResponse(text).ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(token))
        {
            return;
        }

        // Every non-blank reply refreshes the connection state with the latest token.
        runtimeStore.UpdateSessionConnectionState("connected", token);
        if (token is "DS:OK" or "DS:ERR")
        {
            // Exchange lets one reply complete one waiter. A DS reply arriving with no waiter is
            // dropped.
            Interlocked.Exchange(ref dsReply, null)?.TrySetResult(token);
        }
        else if (token is "MS:OK" or "MS:ERR")
        {
            CompleteMark(token);
        }
    }

    /// <summary>
    /// An MS reply completes the pending laserData call ({callbackType:"inputLaser", value} as a
    /// string, which SytaVex and GarvaRo both read), or else confirms or fails the open batch.
    /// </summary>
    private void CompleteMark(string token)
    {
        lock (syncRoot)
        {
            // A pending laserData call takes the MS reply ahead of any open batch.
            if (pendingDataValue != null)
            {
                var completion = InterAppBridgeResultPayload.Create(
                    "laserData",
                    token == "MS:OK",
                    token,
                    string.Empty,
                    JsonSerializer.Serialize(new { callbackType = "inputLaser", value = pendingDataValue }));
                pendingDataValue = null;
                // Ownership decides the target app and replyTo. If it cannot route the result, the
                // completion is dropped.
                if (ownership.TryRouteAsyncResult(completion, out var targetAppId, out var replyTo))
                {
                    _ = SendResultAsync(targetAppId, completion, replyTo);
                }

                return;
            }

            if (openBatch is not { } open)
            {
                return;
            }

            // The batch is cleared before the token is checked, so a second MS reply finds no
            // batch and changes nothing.
            openBatch = null;
            if (token != "MS:OK")
            {
                runtimeStore.MarkBatchError(open.Batch.BatchId, token);
                return;
            }

            runtimeStore.ConfirmBatch(open.Batch.BatchId);
            var ctx = runtimeStore.GetReadyContext();
            if (ctx != null)
            {
                // E.g. a batch ending at 9 sets NextStartNo to 10.
                runtimeStore.SaveReadyContext(ctx with { NextStartNo = open.Batch.BatchEndNo + 1, LastMarkedSerialValues = open.Values, UpdatedAtUtc = KstTime.NowIsoString() });
            }
        }
    }

    private Task<bool> ReplyAsync(InterAppMessage request, InterAppBridgeCallPayload call, bool success, string message, string errorCode, string? payloadJson)
    {
        return SendResultAsync(request.FromAppId, InterAppBridgeResultPayload.Create(call.Method, success, message, errorCode, payloadJson!), request.MessageId);
    }

    private Task<bool> SendResultAsync(string toAppId, InterAppBridgeResultPayload result, string? replyTo)
    {
        return send(InterAppMessage.Create(RalmenixAppIds.DalraRa, toAppId, InterAppMessageTypes.AppBridgeResult, JsonSerializer.Serialize(result), replyTo));
    }

    private static JsonElement ParseArgs(string? payloadJson)
    {
        if (string.IsNullOrWhiteSpace(payloadJson))
        {
            // A default JsonElement has no kind, so ReadText then yields an empty string for every
            // name.
            return default;
        }

        using var document = JsonDocument.Parse(payloadJson);
        // Clone keeps the element valid after the document is disposed.
        return document.RootElement.Clone();
    }

    /// <summary>
    /// The named property in any letter case, as text: a string as given, a number as written.
    /// </summary>
    private static string ReadText(JsonElement args, string name)
    {
        return args.ValueKind == JsonValueKind.Object ? ProductLabelData.Read(args, name) : string.Empty;
    }

    private static int ReadNumber(JsonElement args, string name)
    {
        // A blank or non-integer value reads as 0.
        return int.TryParse(ReadText(args, name).Trim(), out var number) ? number : 0;
    }

    private static string[] SplitNames(string objName)
    {
        // E.g. " 2D, TEXT,," gives ["2D", "TEXT"]. Blanks are trimmed, and empty names are
        // removed.
        return objName.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
    }
}
