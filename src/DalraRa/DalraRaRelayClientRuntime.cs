/*
 * Keeps one long-lived SignalR JSON-protocol WebSocket per relay client key. Each connection
 * connects, performs the handshake, reads frames and passes laser-marked serial and notify
 * invocations to caller-supplied handlers. RefreshAsync reconciles the live connections against a
 * settings list under a single gate: it tears down connections whose key vanished or whose URL
 * changed, then starts new ones for unseen keys. Each connection's background loop re-resolves its
 * socket setting and connects with identity query values from the registration snapshot. It reads
 * until the socket closes or fails, then waits five seconds and retries. Disposal cancels every
 * loop, waits for each one to end, and then disposes the vision bridge and the gate.
 */
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;

namespace DalraRa
{
    /// <summary>
    /// Owns the per-key connections. The connection map is only changed while refreshGate is held,
    /// so RefreshAsync and DisposeAsync never interleave.
    /// </summary>
    internal sealed class DalraRaRelayClientRuntime : IAsyncDisposable
    {
        /// <summary>
        /// SignalR's JSON hub protocol ends every message with this record separator. That holds
        /// for the outgoing handshake and for inbound frames, and several inbound frames may share
        /// one WebSocket message.
        /// </summary>
        private const char SignalRRecordSeparator = '\u001E';
        /// <summary>
        /// Hub protocol message type codes: 1 is an invocation carrying a target and arguments, 6 a
        /// ping, and 7 a close that may carry an error. The handshake response has no type field,
        /// which GetInt reads as 0.
        /// </summary>
        private const int SignalRInvocationMessageType = 1;
        private const int SignalRPingMessageType = 6;
        private const int SignalRCloseMessageType = 7;
        /// <summary>
        /// Invocation target names, compared ignoring case by the two invocation parsers.
        /// Invocations to any other target are accepted but handed to no handler.
        /// </summary>
        private const string SignalRRelayTargetName = "relay";
        private const string SignalRNotifyTargetName = "notify";

        /// <summary>
        /// Used only for deserializing payload records, so only the case-insensitive name matching
        /// takes effect here; the null-ignore setting applies to writing.
        /// </summary>
        private static readonly JsonSerializerOptions RelayJsonOptions = new()
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Pause before each reconnect attempt, whether the previous session failed, closed
        /// normally or had no URL to use.
        /// </summary>
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(5);

        private readonly Func<DalraRaRelayRegistrationSnapshot> registrationProvider;
        /// <summary>
        /// Given a client key, returns the current socket setting. Each connection calls it before
        /// every attempt, so the URL and access token actually used can differ from the setting the
        /// connection was created with.
        /// </summary>
        private readonly Func<string, CancellationToken, Task<DalraRaRelaySocketSetting>> socketSettingResolver;
        private readonly Func<DalraRaLaserMarkedRelayPayload, Task> relayPayloadHandler;
        /// <summary>
        /// Serializes RefreshAsync and DisposeAsync so the connections map is never changed
        /// concurrently.
        /// </summary>
        private readonly SemaphoreSlim refreshGate = new(1, 1);
        private readonly Func<DalraRaNotifyRelayPayload, Task> notifyPayloadHandler;
        /// <summary>
        /// Receives a tag, a detailed message that includes the client key, and a shorter message.
        /// </summary>
        private readonly Action<string, string, string> log;
        private readonly Func<string> userAgentProvider;
        /// <summary>
        /// Keyed by client key ignoring case, matching the grouping in RefreshAsync, so "A" and "a"
        /// share one connection.
        /// </summary>
        private readonly Dictionary<string, RelaySocketConnection> connections = new(StringComparer.OrdinalIgnoreCase);
        private readonly DalraRaVisionRelayBridge visionRelayBridge;

        public DalraRaRelayClientRuntime(
            Func<DalraRaRelayRegistrationSnapshot> registrationProvider,
            Func<string, CancellationToken, Task<DalraRaRelaySocketSetting>> socketSettingResolver,
            Func<DalraRaLaserMarkedRelayPayload, Task> relayPayloadHandler,
            Func<DalraRaNotifyRelayPayload, Task> notifyPayloadHandler,
            Action<string, string, string> log,
            Func<string> userAgentProvider)
        {
            this.registrationProvider = registrationProvider;
            this.socketSettingResolver = socketSettingResolver;
            this.relayPayloadHandler = relayPayloadHandler;
            this.notifyPayloadHandler = notifyPayloadHandler;
            this.log = log;
            this.userAgentProvider = userAgentProvider;
            // The bridge shares the registration, log and user-agent delegates, and it receives
            // the same filtered settings on every refresh.
            visionRelayBridge = new DalraRaVisionRelayBridge(registrationProvider, log, userAgentProvider);
        }

        public async Task RefreshAsync(
            IReadOnlyList<DalraRaRelaySocketSetting> settings,
            CancellationToken cancellationToken = default)
        {
            await refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var desiredSettings = (settings ?? Array.Empty<DalraRaRelaySocketSetting>())
                    .Where(setting => !string.IsNullOrWhiteSpace(setting.ClientKey) && !string.IsNullOrWhiteSpace(setting.WebSocketUrl))
                    .GroupBy(setting => setting.ClientKey, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .ToArray();
                var desiredLookup = desiredSettings.ToDictionary(setting => setting.ClientKey, StringComparer.OrdinalIgnoreCase);

                // Called before the connection diff, so the bridge sees the same filtered,
                // de-duplicated list.
                visionRelayBridge.UpdateSettings(desiredSettings);

                foreach (var clientKey in connections.Keys.ToArray())
                {
                    if (!desiredLookup.TryGetValue(clientKey, out var desiredSetting) || !connections[clientKey].Matches(desiredSetting))
                    {
                        await RemoveConnectionAsync(clientKey).ConfigureAwait(false);
                    }
                }

                // Keys that survived the first pass are skipped. A key removed above because its
                // URL changed gets a fresh connection here, so a URL change becomes
                // stop-then-start.
                foreach (var setting in desiredSettings)
                {
                    if (connections.ContainsKey(setting.ClientKey))
                    {
                        continue;
                    }

                    var connection = new RelaySocketConnection(
                        setting,
                        registrationProvider,
                        socketSettingResolver,
                        relayPayloadHandler,
                        notifyPayloadHandler,
                        log,
                        userAgentProvider);
                    // Stored before Start so the map holds every started connection for later
                    // disposal.
                    connections[setting.ClientKey] = connection;
                    connection.Start();
                }
            }
            finally
            {
                refreshGate.Release();
            }
        }

        /// <summary>
        /// Waits for any in-flight refresh, then disposes each connection, which in turn waits for
        /// its loop to end. The bridge is disposed and the gate is released and disposed even if a
        /// removal throws.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            await refreshGate.WaitAsync().ConfigureAwait(false);
            try
            {
                foreach (var clientKey in connections.Keys.ToArray())
                {
                    await RemoveConnectionAsync(clientKey).ConfigureAwait(false);
                }
            }
            finally
            {
                visionRelayBridge.Dispose();
                refreshGate.Release();
                refreshGate.Dispose();
            }
        }

        /// <summary>
        /// Removes the entry before awaiting disposal; an unknown key does nothing.
        /// </summary>
        private async Task RemoveConnectionAsync(string clientKey)
        {
            if (!connections.Remove(clientKey, out var connection))
            {
                return;
            }

            await connection.DisposeAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// One background loop per client key. The setting captured at construction supplies only
        /// the key used for resolving and the values compared in Matches.
        /// </summary>
        private sealed class RelaySocketConnection : IAsyncDisposable
        {
            private readonly DalraRaRelaySocketSetting setting;
            private readonly Func<DalraRaRelayRegistrationSnapshot> registrationProvider;
            private readonly Func<string, CancellationToken, Task<DalraRaRelaySocketSetting>> socketSettingResolver;
            private readonly Func<DalraRaLaserMarkedRelayPayload, Task> relayPayloadHandler;
            private readonly Func<DalraRaNotifyRelayPayload, Task> notifyPayloadHandler;
            private readonly Action<string, string, string> log;
            private readonly Func<string> userAgentProvider;
            /// <summary>
            /// Cancelled only by DisposeAsync. Its token stops the loop, the connect call, every
            /// receive and the reconnect delays.
            /// </summary>
            private readonly CancellationTokenSource shutdownTokenSource = new();
            private Task? loopTask;

            public RelaySocketConnection(
                DalraRaRelaySocketSetting setting,
                Func<DalraRaRelayRegistrationSnapshot> registrationProvider,
                Func<string, CancellationToken, Task<DalraRaRelaySocketSetting>> socketSettingResolver,
                Func<DalraRaLaserMarkedRelayPayload, Task> relayPayloadHandler,
                Func<DalraRaNotifyRelayPayload, Task> notifyPayloadHandler,
                Action<string, string, string> log,
                Func<string> userAgentProvider)
            {
                this.setting = setting;
                this.registrationProvider = registrationProvider;
                this.socketSettingResolver = socketSettingResolver;
                this.relayPayloadHandler = relayPayloadHandler;
                this.notifyPayloadHandler = notifyPayloadHandler;
                this.log = log;
                this.userAgentProvider = userAgentProvider;
            }

            /// <summary>
            /// Both key and URL are compared ignoring case, so a URL that differs only in letter
            /// case counts as unchanged and the existing connection is kept.
            /// </summary>
            public bool Matches(DalraRaRelaySocketSetting other)
            {
                return string.Equals(setting.ClientKey, other.ClientKey, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(setting.WebSocketUrl, other.WebSocketUrl, StringComparison.OrdinalIgnoreCase);
            }

            public void Start()
            {
                // Runs the loop on the thread pool; loopTask is the handle DisposeAsync waits on.
                loopTask = Task.Run(() => RunAsync(shutdownTokenSource.Token));
            }

            /// <summary>
            /// Cancels, then awaits the loop, so the socket is disposed before this returns. It
            /// also waits for any handler call already running, because handlers are awaited
            /// without the token. OperationCanceledException is swallowed in case the loop ends by
            /// cancellation.
            /// </summary>
            public async ValueTask DisposeAsync()
            {
                shutdownTokenSource.Cancel();
                if (loopTask is not null)
                {
                    try
                    {
                        await loopTask.ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                }

                shutdownTokenSource.Dispose();
            }

            /// <summary>
            /// Each pass resolves the current setting, connects and sends the handshake. It then
            /// reads until the socket stops being open or a receive yields null, and afterwards
            /// waits five seconds. Exceptions from any step other than shutdown cancellation are
            /// logged and followed by the same delay, so the loop exits only once the shutdown
            /// token is cancelled.
            /// </summary>
            private async Task RunAsync(CancellationToken cancellationToken)
            {
                while (!cancellationToken.IsCancellationRequested)
                {
                    try
                    {
                        var socketSetting = await socketSettingResolver(setting.ClientKey, cancellationToken).ConfigureAwait(false);
                        // A blank resolved URL skips this pass with a log entry and a delay. The
                        // delay sits inside the try, so cancellation during it also breaks out.
                        if (string.IsNullOrWhiteSpace(socketSetting.WebSocketUrl))
                        {
                            log("RELAY",
                                $"릴레이 WebSocket 주소가 비어 있어 접속을 건너뜁니다. KEY={setting.ClientKey}",
                                "릴레이 연결 주소가 없어 접속을 건너뜁니다.");
                            await Task.Delay(ReconnectDelay, cancellationToken).ConfigureAwait(false);
                            continue;
                        }

                        // A fresh socket for each attempt; the using disposes it at the end of the
                        // pass, before the reconnect delay.
                        using var socket = new ClientWebSocket();
                        var userAgent = userAgentProvider();
                        if (!string.IsNullOrWhiteSpace(userAgent))
                        {
                            socket.Options.SetRequestHeader("User-Agent", userAgent);
                        }
                        // The registration snapshot is read at each attempt, so the identity query
                        // values reflect its latest state.
                        var connectUri = BuildConnectUri(socketSetting.WebSocketUrl, socketSetting.AccessToken, registrationProvider());
                        await socket.ConnectAsync(connectUri, cancellationToken).ConfigureAwait(false);
                        // The query is stripped before logging, so the logged URL carries no
                        // identity values and no access token.
                        connectUri = new UriBuilder(connectUri) { Query = string.Empty }.Uri;
                        log("RELAY",
                            $"릴레이 WebSocket 연결을 시작했습니다. KEY={setting.ClientKey}, URL={connectUri}",
                            "릴레이 연결을 시작했습니다.");

                        // Under the SignalR protocol the handshake must be the first message on
                        // the connection, so it is sent before any receive.
                        await SendHandshakeFrameAsync(socket, cancellationToken).ConfigureAwait(false);

                        // Handshake state is passed into and returned from each
                        // HandleIncomingTextAsync call, because the response may share a WebSocket
                        // message with later frames or arrive alone.
                        var handshakeCompleted = false;
                        while (socket.State == WebSocketState.Open && !cancellationToken.IsCancellationRequested)
                        {
                            var text = await ReceiveTextMessageAsync(socket, cancellationToken).ConfigureAwait(false);
                            // Null means the peer closed, a non-text message arrived, or
                            // cancellation happened. Each of these ends the session and leads to a
                            // reconnect.
                            if (text is null)
                            {
                                break;
                            }

                            handshakeCompleted = await HandleIncomingTextAsync(socket, text, cancellationToken, handshakeCompleted).ConfigureAwait(false);
                        }
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        // The filter lets only shutdown cancellation end the loop. An
                        // OperationCanceledException from elsewhere, such as a handler, falls to
                        // the general catch and triggers a reconnect.
                        break;
                    }
                    catch (WebSocketException exception)
                    {
                        // Socket-level failures, including a dropped connection, log the message
                        // and fall through to the delay.
                        log("RELAY", $"릴레이 WebSocket 연결이 끊어졌습니다. KEY={setting.ClientKey}, MESSAGE={exception.Message}", "릴레이 연결이 끊어졌습니다.");
                    }
                    catch (Exception exception)
                    {
                        // Everything else lands here: a malformed URL in UriBuilder, invalid JSON
                        // in a frame, a rejected or malformed handshake, a close frame carrying an
                        // error, or a handler exception.
                        log("RELAY", $"릴레이 WebSocket 루프 오류가 발생했습니다. KEY={setting.ClientKey}, MESSAGE={exception.Message}", "릴레이 연결 중 오류가 발생했습니다.");
                    }

                    try
                    {
                        // Runs after every connected pass, including a normal close, so reconnect
                        // attempts are at least five seconds apart.
                        await Task.Delay(ReconnectDelay, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                }
            }

            /// <summary>
            /// Splits one text message into frames and handles them in order. Until the handshake
            /// completes, the next frame must be a handshake response; a malformed response or an
            /// error there throws and ends the session. Returns the handshake state for the next
            /// call. A close frame stops processing, so any frames after it in the same message are
            /// ignored.
            /// </summary>
            private async Task<bool> HandleIncomingTextAsync(
                ClientWebSocket socket,
                string receivedText,
                CancellationToken cancellationToken,
                bool handshakeCompleted)
            {
                foreach (var frame in EnumerateInboundFrames(receivedText))
                {
                    if (!handshakeCompleted)
                    {
                        // Any frame whose type is not 0 before the handshake, such as a ping, is
                        // treated as a malformed response.
                        if (!TryParseHandshakeResponse(frame, out var handshakeError))
                        {
                            throw new InvalidOperationException("SignalR handshake 응답 형식이 올바르지 않습니다. FRAME=" + frame);
                        }

                        if (!string.IsNullOrWhiteSpace(handshakeError))
                        {
                            throw new InvalidOperationException("SignalR handshake가 거부되었습니다. " + handshakeError);
                        }

                        handshakeCompleted = true;
                        log("RELAY",
                            $"릴레이 SignalR handshake를 완료했습니다. KEY={setting.ClientKey}",
                            "릴레이 연결을 확인했습니다.");
                        // Frames that follow the handshake response in the same message are
                        // handled as normal messages.
                        continue;
                    }

                    // False means a non-object or a frame with a missing or zero type; such a
                    // frame is logged and skipped. Invalid JSON instead throws from
                    // JsonDocument.Parse and ends the session.
                    if (!TryParseIncomingEnvelope(frame, out var frameType, out var relayPayload, out var notifyPayload, out var closeError))
                    {
                        log("RELAY", $"릴레이 WebSocket payload를 해석하지 못했습니다. KEY={setting.ClientKey}", "릴레이 메시지를 처리하지 못했습니다.");
                        continue;
                    }

                    // Pings get no reply here. Frame types are compared as their decimal text.
                    if (string.Equals(frameType, SignalRPingMessageType.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // A close without an error sends a normal closure, after which the socket
                    // leaves the Open state. RunAsync's read loop then ends, and a reconnect
                    // follows after the delay. A close that carries an error throws and is logged
                    // as a loop error.
                    if (string.Equals(frameType, SignalRCloseMessageType.ToString(), StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrWhiteSpace(closeError))
                        {
                            throw new InvalidOperationException("SignalR close frame을 수신했습니다. " + closeError);
                        }

                        if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cancellationToken).ConfigureAwait(false);
                        }

                        return handshakeCompleted;
                    }

                    // Forwarded only when the deserialized record's own MessageType is
                    // laser_marked_serial. TryParseLaserMarkedPayload fills MessageType only when
                    // it is blank, so a record that deserialized with a different value is not
                    // forwarded.
                    if (relayPayload is not null
                        && string.Equals(relayPayload.MessageType, "laser_marked_serial", StringComparison.OrdinalIgnoreCase))
                    {
                        await relayPayloadHandler(relayPayload).ConfigureAwait(false);
                    }

                    // Invocations to other targets leave both payloads null and fall through
                    // without dispatch.
                    if (notifyPayload is not null)
                    {
                        await notifyPayloadHandler(notifyPayload).ConfigureAwait(false);
                    }
                }

                return handshakeCompleted;
            }

            /// <summary>
            /// The SignalR opening message selecting the JSON protocol, version 1; the server
            /// answers with a handshake response frame.
            /// </summary>
            private static async Task SendHandshakeFrameAsync(ClientWebSocket socket, CancellationToken cancellationToken)
            {
                await SendSignalRTextFrameAsync(socket, "{\"protocol\":\"json\",\"version\":1}", cancellationToken).ConfigureAwait(false);
            }

            /// <summary>
            /// Does nothing when the socket is not open. The payload and its separator go out as
            /// one complete text message.
            /// </summary>
            private static async Task SendSignalRTextFrameAsync(ClientWebSocket socket, string payloadJson, CancellationToken cancellationToken)
            {
                if (socket.State != WebSocketState.Open)
                {
                    return;
                }

                var bytes = Encoding.UTF8.GetBytes(payloadJson + SignalRRecordSeparator);
                await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
            }

            /// <summary>
            /// Reads one whole WebSocket message, gathering its fragments into a stream through a
            /// 4096-byte buffer. It decodes UTF-8 only once, so a multi-byte character split across
            /// fragments still decodes correctly. Returns null on a close message (after sending a
            /// normal closure back), at the end of a non-text message, or on cancellation.
            /// </summary>
            private static async Task<string?> ReceiveTextMessageAsync(ClientWebSocket socket, CancellationToken cancellationToken)
            {
                using var stream = new MemoryStream();
                var buffer = new byte[4096];

                while (!cancellationToken.IsCancellationRequested)
                {
                    var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        if (socket.State == WebSocketState.CloseReceived || socket.State == WebSocketState.Open)
                        {
                            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, string.Empty, cancellationToken).ConfigureAwait(false);
                        }

                        return null;
                    }

                    if (result.MessageType != WebSocketMessageType.Text)
                    {
                        // Binary fragments are discarded, and a finished binary message yields
                        // null, which ends the session in RunAsync.
                        if (result.EndOfMessage)
                        {
                            return null;
                        }

                        continue;
                    }

                    stream.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        return Encoding.UTF8.GetString(stream.ToArray());
                    }
                }

                return null;
            }

            /// <summary>
            /// Replaces any query on baseUrl with escaped identity values from the registration, in
            /// a fixed order. Example: Uuid "u1", Sitecode "S" and LocationIdx 3 give a query
            /// starting "uuid=u1&amp;sitecode=S&amp;factorycode=", with "locationidx=3" after that.
            /// access_token is appended last, and only when it is non-blank. UriBuilder throws on a
            /// malformed base URL.
            /// </summary>
            private static Uri BuildConnectUri(string baseUrl, string accessToken, DalraRaRelayRegistrationSnapshot registration)
            {
                var builder = new UriBuilder(baseUrl);
                var query = new List<string>();

                AddQueryItem(query, "uuid", registration.Uuid);
                AddQueryItem(query, "sitecode", registration.Sitecode);
                AddQueryItem(query, "factorycode", registration.FactoryCode);
                // Invariant culture keeps the number formatting independent of the machine's
                // current culture.
                AddQueryItem(query, "locationidx", registration.LocationIdx.ToString(CultureInfo.InvariantCulture));
                AddQueryItem(query, "lineidx", registration.LineIdx.ToString(CultureInfo.InvariantCulture));
                AddQueryItem(query, "processidx", registration.ProcessIdx.ToString(CultureInfo.InvariantCulture));
                AddQueryItem(query, "platform", registration.Platform);
                AddQueryItem(query, "appId", registration.AppId);

                if (!string.IsNullOrWhiteSpace(accessToken))
                {
                    AddQueryItem(query, "access_token", accessToken);
                }

                builder.Query = string.Join("&", query);
                return builder.Uri;
            }

            private static void AddQueryItem(ICollection<string> query, string name, string value)
            {
                // Both the name and the value are percent-escaped; a null value gives "name=".
                query.Add(Uri.EscapeDataString(name) + "=" + Uri.EscapeDataString(value ?? string.Empty));
            }

            private static IEnumerable<string> EnumerateInboundFrames(string receivedText)
            {
                if (string.IsNullOrWhiteSpace(receivedText))
                {
                    yield break;
                }

                var frames = receivedText.Split(SignalRRecordSeparator);
                foreach (var rawFrame in frames)
                {
                    var frame = rawFrame.Trim();
                    if (!string.IsNullOrWhiteSpace(frame))
                    {
                        yield return frame;
                    }
                }
            }

            /// <summary>
            /// Classifies one post-handshake frame. Returns false for a non-object root, or when
            /// the type is missing, not an integer, or 0. Type 1 tries the relay parser and then
            /// the notify parser, so at most one payload is set. Type 7 captures its error text.
            /// Every other type, and any invocation neither parser accepts, returns true with both
            /// payloads null. Invalid JSON throws.
            /// </summary>
            private static bool TryParseIncomingEnvelope(
                string text,
                out string frameType,
                out DalraRaLaserMarkedRelayPayload? relayPayload,
                out DalraRaNotifyRelayPayload? notifyPayload,
                out string closeError)
            {
                frameType = string.Empty;
                relayPayload = null;
                notifyPayload = null;
                closeError = string.Empty;

                using var document = JsonDocument.Parse(text);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                var root = document.RootElement;
                // The integer is stored as decimal text, so {"type":"6"} and {"type":6} both give
                // "6".
                frameType = GetInt(root, "type").ToString(CultureInfo.InvariantCulture);
                if (frameType == "0")
                {
                    return false;
                }

                if (string.Equals(frameType, SignalRInvocationMessageType.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                    && TryParseSignalRRelayInvocation(root, out relayPayload))
                {
                    return true;
                }

                if (string.Equals(frameType, SignalRInvocationMessageType.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase)
                    && TryParseSignalRNotifyInvocation(root, out notifyPayload))
                {
                    return true;
                }

                if (string.Equals(frameType, SignalRCloseMessageType.ToString(CultureInfo.InvariantCulture), StringComparison.OrdinalIgnoreCase))
                {
                    closeError = GetString(root, "error");
                    return true;
                }

                return true;
            }

            /// <summary>
            /// Accepts an object whose type is absent or 0, matching SignalR's handshake response,
            /// such as {} or {"error":"..."}. errorMessage is its error text, or empty. A
            /// non-object returns false, and invalid JSON throws.
            /// </summary>
            private static bool TryParseHandshakeResponse(string text, out string errorMessage)
            {
                errorMessage = string.Empty;
                using var document = JsonDocument.Parse(text);
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                var root = document.RootElement;
                if (GetInt(root, "type") != 0)
                {
                    return false;
                }

                errorMessage = GetString(root, "error");
                return true;
            }

            /// <summary>
            /// Requires the target "relay" and an object in arguments. The message type comes from
            /// messageType, falling back to message_type, on that argument, and an optional target
            /// object there supplies routing fields. A nested payload object is tried first. If it
            /// is absent or rejected, the argument itself is parsed as the payload, with the same
            /// message type and target fallback.
            /// </summary>
            private static bool TryParseSignalRRelayInvocation(JsonElement root, out DalraRaLaserMarkedRelayPayload? relayPayload)
            {
                relayPayload = null;
                var target = GetString(root, "target");
                if (!string.Equals(target, SignalRRelayTargetName, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (!TryGetFirstArrayObject(root, "arguments", out var argument))
                {
                    return false;
                }

                var messageType = GetString(argument, "messageType");
                if (string.IsNullOrWhiteSpace(messageType))
                {
                    messageType = GetString(argument, "message_type");
                }

                var targetPayload = TryParseTargetPayload(argument);
                if (TryGetObject(argument, "payload", out var payloadElement)
                    && TryParseLaserMarkedPayload(payloadElement, messageType, out relayPayload, targetPayload))
                {
                    return true;
                }

                return TryParseLaserMarkedPayload(argument, messageType, out relayPayload, targetPayload);
            }

            /// <summary>
            /// Requires the target "notify" and deserializes the first object argument as a whole.
            /// A deserialization error throws rather than returning false.
            /// </summary>
            private static bool TryParseSignalRNotifyInvocation(JsonElement root, out DalraRaNotifyRelayPayload? notifyPayload)
            {
                notifyPayload = null;
                var target = GetString(root, "target");
                if (!string.Equals(target, SignalRNotifyTargetName, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (!TryGetFirstArrayObject(root, "arguments", out var argument))
                {
                    return false;
                }

                var parsed = JsonSerializer.Deserialize<DalraRaNotifyRelayPayload>(argument.GetRawText(), RelayJsonOptions);
                if (parsed is null)
                {
                    return false;
                }

                notifyPayload = parsed;
                return true;
            }
            /// <summary>
            /// Accepts the element only when the effective message type is laser_marked_serial.
            /// That type is the given messageType if it is non-blank, otherwise the element's own
            /// message_type. The record gets that type when its own is blank, and targetOverride
            /// when its Target is null; values already present in the record take precedence.
            /// </summary>
            private static bool TryParseLaserMarkedPayload(
                JsonElement element,
                string? messageType,
                out DalraRaLaserMarkedRelayPayload? relayPayload,
                DalraRaRelayTargetPayload? targetOverride = null)
            {
                relayPayload = null;
                var effectiveMessageType = string.IsNullOrWhiteSpace(messageType) ? GetString(element, "message_type") : messageType;
                if (!string.Equals(
                        effectiveMessageType,
                        "laser_marked_serial",
                        StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                var parsed = JsonSerializer.Deserialize<DalraRaLaserMarkedRelayPayload>(element.GetRawText(), RelayJsonOptions);
                if (parsed is null)
                {
                    return false;
                }

                relayPayload = string.IsNullOrWhiteSpace(parsed.MessageType)
                    ? parsed with { MessageType = effectiveMessageType }
                    : parsed;
                if (relayPayload.Target == null && targetOverride != null)
                {
                    relayPayload = relayPayload with { Target = targetOverride };
                }
                return true;
            }

            /// <summary>
            /// Returns null when the envelope has no target object. Inside it, missing text fields
            /// become empty strings, and missing, null, blank or non-numeric integers become null.
            /// </summary>
            private static DalraRaRelayTargetPayload? TryParseTargetPayload(JsonElement envelope)
            {
                if (!TryGetObject(envelope, "target", out var target))
                {
                    return null;
                }

                return new DalraRaRelayTargetPayload(
                    GetString(target, "sitecode"),
                    GetString(target, "factorycode"),
                    GetNullableInt(target, "locationidx"),
                    GetNullableInt(target, "lineidx"),
                    GetNullableInt(target, "processidx"));
            }

            /// <summary>
            /// Names match ignoring case. The first matching property whose value is an object
            /// wins; same-named properties of other kinds are skipped.
            /// </summary>
            private static bool TryGetObject(JsonElement element, string propertyName, out JsonElement value)
            {
                foreach (var property in element.EnumerateObject())
                {
                    if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (property.Value.ValueKind == JsonValueKind.Object)
                    {
                        value = property.Value;
                        return true;
                    }
                }

                value = default;
                return false;
            }

            /// <summary>
            /// Returns the first object entry of the first matching array that contains one,
            /// skipping non-object entries. For example, arguments ["x", {"a":1}] yields {"a":1}.
            /// </summary>
            private static bool TryGetFirstArrayObject(JsonElement element, string propertyName, out JsonElement value)
            {
                foreach (var property in element.EnumerateObject())
                {
                    if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (property.Value.ValueKind != JsonValueKind.Array)
                    {
                        continue;
                    }

                    foreach (var entry in property.Value.EnumerateArray())
                    {
                        if (entry.ValueKind == JsonValueKind.Object)
                        {
                            value = entry;
                            return true;
                        }
                    }
                }

                value = default;
                return false;
            }

            /// <summary>
            /// Names match ignoring case. Returns the first matching string, number or boolean as
            /// text, with numbers keeping their raw JSON text. Null, object and array values are
            /// skipped, so {"error":null} gives "".
            /// </summary>
            private static string GetString(JsonElement element, string propertyName)
            {
                foreach (var property in element.EnumerateObject())
                {
                    if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (property.Value.ValueKind == JsonValueKind.String)
                    {
                        return property.Value.GetString() ?? string.Empty;
                    }

                    if (property.Value.ValueKind == JsonValueKind.Number ||
                        property.Value.ValueKind == JsonValueKind.True ||
                        property.Value.ValueKind == JsonValueKind.False)
                    {
                        return property.Value.ToString();
                    }
                }

                return string.Empty;
            }

            /// <summary>
            /// Returns the first matching value that is an Int32 number or a string that parses as
            /// one, otherwise 0. For example, 7 and "7" both give 7, while 1.5 or "x" are skipped.
            /// Callers read 0 as absent, which is how a handshake response without a type passes.
            /// </summary>
            private static int GetInt(JsonElement element, string propertyName)
            {
                foreach (var property in element.EnumerateObject())
                {
                    if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out var value))
                    {
                        return value;
                    }

                    if (property.Value.ValueKind == JsonValueKind.String && int.TryParse(property.Value.GetString(), out value))
                    {
                        return value;
                    }
                }

                return 0;
            }

            /// <summary>
            /// Like GetInt, but the first JSON null or blank string match returns null. A
            /// non-numeric value is skipped and the result ends as null, so "12" gives 12 and "abc"
            /// gives null.
            /// </summary>
            private static int? GetNullableInt(JsonElement element, string propertyName)
            {
                foreach (var property in element.EnumerateObject())
                {
                    if (!string.Equals(property.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (property.Value.ValueKind == JsonValueKind.Null)
                    {
                        return null;
                    }

                    if (property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out var value))
                    {
                        return value;
                    }

                    if (property.Value.ValueKind == JsonValueKind.String)
                    {
                        var text = property.Value.GetString();
                        if (string.IsNullOrWhiteSpace(text))
                        {
                            return null;
                        }

                        if (int.TryParse(text, out value))
                        {
                            return value;
                        }
                    }
                }

                return null;
            }
        }
    }
}
