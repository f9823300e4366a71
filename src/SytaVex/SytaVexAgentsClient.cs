/*
 * Sends laser bridge calls to the DalraRa app over the shared named-pipe service and matches each
 * reply to its request by message id. Each request is registered in pendingRequests before it is
 * sent, so a reply that arrives quickly is not dropped. HandleMessage, fed by whatever receives
 * pipe messages, resolves those entries. Single-result calls wait up to ten seconds for one reply.
 * A laserData call resolves two tasks instead, an acceptance and a later inputLaser completion,
 * which may arrive in either order, and CancelPendingData fails any of these still open.
 */
using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading.Tasks;
using Ralmenix.Shared;

namespace SytaVex;

/// <summary>
/// Failure sets both IsSuccess and HasContext to false, with zero numbers and empty strings, so
/// callers can test IsSuccess before reading the other fields.
/// </summary>
internal sealed record SytaVexRuntimeContextResult(
    bool IsSuccess,
    bool HasContext,
    string Message,
    string SerialHead,
    int NextStartNo,
    int Digits,
    string ObjectName,
    string Status,
    string UpdatedAt)
{
    public static SytaVexRuntimeContextResult Failure(string message)
    {
        return new SytaVexRuntimeContextResult(false, false, message, string.Empty, 0, 0, string.Empty, string.Empty, string.Empty);
    }
}

/// <summary>
/// Accepted completes with the first successful reply that is not an inputLaser callback, and
/// Completed with the inputLaser reply; a failure or cancellation completes both with the same
/// failure payload.
/// </summary>
internal sealed record SytaVexDataOperation(
    string MessageId,
    Task<InterAppBridgeResultPayload> Accepted,
    Task<InterAppBridgeResultPayload> Completed);

    internal sealed class SytaVexAgentsClient
    {
        /// <summary>
        /// Bounds only the waits in SendSingleResultCallAsync; the two tasks of a data operation
        /// have no timeout in this class.
        /// </summary>
        private static readonly TimeSpan ImmediateResponseTimeout = TimeSpan.FromSeconds(10);
        private const string LaserForceDisconnectMethodName = "laserForceDis";
        private const string LaserRuntimeContextMethodName = "laserRuntimeContext";
        /// <summary>
        /// Camel case shapes outgoing JSON, and case-insensitive matching lets incoming property
        /// names differ in case.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Keyed by the GUID message id, so a reply's ReplyToMessageId finds its entry; an entry is
        /// removed once every task it owns has a result.
        /// </summary>
        private readonly ConcurrentDictionary<string, PendingBridgeRequest> pendingRequests = new();
        private readonly Ralmenix.Shared.InterAppNamedPipeService pipe;

        public SytaVexAgentsClient(Ralmenix.Shared.InterAppNamedPipeService pipe)
        {
            this.pipe = pipe;
        }

        /// <summary>
        /// Returns only whether the prepare request could be written to the pipe; no reply is
        /// awaited or registered.
        /// </summary>
        public Task<bool> TryReachAgentsAsync(CancellationToken cancellationToken)
        {
            return pipe.TrySendAsync(
                Ralmenix.Shared.RalmenixAppIds.DalraRa,
                Ralmenix.Shared.InterAppMessageTypes.AppPrepareRequest,
                Ralmenix.Shared.InterAppPrepareRequestPayload.Create(Ralmenix.Shared.RalmenixAppIds.SytaVex),
                cancellationToken);
        }

        /// <summary>
        /// Call failures pass the bridge message through unchanged, while an empty payload or a
        /// JSON null literal (which deserializes to null) becomes a failure; strings are trimmed
        /// and null strings become empty.
        /// </summary>
        public async Task<SytaVexRuntimeContextResult> GetRuntimeContextAsync(CancellationToken cancellationToken)
        {
            var result = await SendSingleResultCallAsync(LaserRuntimeContextMethodName, null, cancellationToken);
            if (!result.Success)
            {
                return SytaVexRuntimeContextResult.Failure(result.Message);
            }

            if (string.IsNullOrWhiteSpace(result.PayloadJson))
            {
                return SytaVexRuntimeContextResult.Failure("DalraRa 레이저 준비값 응답이 비어 있습니다.");
            }

            try
            {
                var payload = JsonSerializer.Deserialize<LaserRuntimeContextPayload>(result.PayloadJson, JsonOptions);
                return payload == null
                    ? SytaVexRuntimeContextResult.Failure("DalraRa 레이저 준비값 응답을 확인할 수 없습니다.")
                    : new SytaVexRuntimeContextResult(
                        true,
                        payload.HasContext,
                        result.Message,
                        payload.SerialHead?.Trim() ?? string.Empty,
                        payload.NextStartNo,
                        payload.Digits,
                        payload.ObjName?.Trim() ?? string.Empty,
                        payload.Status?.Trim() ?? string.Empty,
                        payload.UpdatedAt?.Trim() ?? string.Empty);
            }
            catch (JsonException)
            {
                return SytaVexRuntimeContextResult.Failure("DalraRa 레이저 준비값 응답 형식을 확인할 수 없습니다.");
            }
        }

        public Task<Ralmenix.Shared.InterAppBridgeResultPayload> ConnectAsync(CancellationToken cancellationToken)
        {
            return SendSingleResultCallAsync("laserConn", null, cancellationToken);
        }

        public async Task<SytaVexDataOperation> SendDataAsync(string value, string objectName, CancellationToken cancellationToken)
        {
            // The anonymous object serializes as {"value":...,"objName":...}.
            string payloadJson = JsonSerializer.Serialize(new { value, objName = objectName }, JsonOptions);
            PendingBridgeRequest pending = CreatePendingRequest("laserData", waitsForCompletion: true);
            // On a failed send both tasks are completed with the same failure and the entry is
            // dropped, so the caller gets already-finished tasks instead of an exception.
            if (!await SendBridgeMessageAsync(pending.MessageId, "laserData", payloadJson, cancellationToken))
            {
                var failure = CreateFailure("laserData", "DALRARA_PIPE_UNAVAILABLE", "DalraRa에 laserData 요청을 전달하지 못했습니다.");
                pending.ImmediateResult.TrySetResult(failure);
                pending.CompletionResult.TrySetResult(failure);
                pendingRequests.TryRemove(pending.MessageId, out _);
            }

            return new SytaVexDataOperation(pending.MessageId, pending.ImmediateResult.Task, pending.CompletionResult.Task);
        }

        public Task<Ralmenix.Shared.InterAppBridgeResultPayload> DisconnectAsync(CancellationToken cancellationToken)
        {
            return SendSingleResultCallAsync("laserDis", null, cancellationToken);
        }

        public Task<Ralmenix.Shared.InterAppBridgeResultPayload> ForceDisconnectGarvaRoAsync(CancellationToken cancellationToken)
        {
            return SendSingleResultCallAsync(LaserForceDisconnectMethodName, null, cancellationToken);
        }

        /// <summary>
        /// Replies of another message type, without a reply id, with an unknown id, or for a
        /// different method are ignored silently.
        /// </summary>
        public void HandleMessage(Ralmenix.Shared.InterAppMessage message)
        {
            if (!string.Equals(message.MessageType, Ralmenix.Shared.InterAppMessageTypes.AppBridgeResult, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(message.ReplyToMessageId) ||
                !pendingRequests.TryGetValue(message.ReplyToMessageId, out PendingBridgeRequest pending))
            {
                return;
            }

            Ralmenix.Shared.InterAppBridgeResultPayload result = message.DeserializePayload<Ralmenix.Shared.InterAppBridgeResultPayload>();
            if (result == null || !string.Equals(result.Method, pending.Method, StringComparison.Ordinal))
            {
                return;
            }

            // A single-result call is finished by its first matching reply.
            if (!pending.WaitsForCompletion)
            {
                pending.ImmediateResult.TrySetResult(result);
                pendingRequests.TryRemove(pending.MessageId, out _);
                return;
            }

            // A failure reply ends both phases at once, even if acceptance had already succeeded.
            if (!result.Success)
            {
                pending.ImmediateResult.TrySetResult(result);
                pending.CompletionResult.TrySetResult(result);
                pendingRequests.TryRemove(pending.MessageId, out _);
                return;
            }

            // The entry stays registered until acceptance has also arrived. For example, if the
            // inputLaser reply comes first, Completed is set and the entry is kept; the later
            // acknowledgement then reaches the branch below, sets Accepted, sees Completed done
            // and removes the entry.
            if (IsInputLaserResult(result))
            {
                pending.CompletionResult.TrySetResult(result);
                if (pending.ImmediateResult.Task.IsCompleted)
                {
                    pendingRequests.TryRemove(pending.MessageId, out _);
                }

                return;
            }

            // Any other successful reply counts as the acceptance; TrySetResult ignores repeated
            // acknowledgements.
            pending.ImmediateResult.TrySetResult(result);
            if (pending.CompletionResult.Task.IsCompleted)
            {
                pendingRequests.TryRemove(pending.MessageId, out _);
            }
        }

        /// <summary>
        /// Fails every open data operation with SYTAVEX_STOPPED and leaves single-result calls to
        /// their own timeout.
        /// </summary>
        public void CancelPendingData(string message)
        {
            // The ToArray snapshot allows removal during the loop, and a failed TryRemove means
            // HandleMessage already took that entry, so it is skipped.
            foreach (KeyValuePair<string, PendingBridgeRequest> pair in pendingRequests.ToArray())
            {
                if (!pair.Value.WaitsForCompletion || !pendingRequests.TryRemove(pair.Key, out PendingBridgeRequest pending))
                {
                    continue;
                }

                var failure = CreateFailure(pending.Method, "SYTAVEX_STOPPED", message);
                pending.ImmediateResult.TrySetResult(failure);
                pending.CompletionResult.TrySetResult(failure);
            }
        }

        /// <summary>
        /// Returns the trimmed "value" string, or empty when the payload is blank, is not an
        /// object, lacks the property, or holds a non-string value, since those cases throw and are
        /// caught.
        /// </summary>
        public static string ReadResultValue(Ralmenix.Shared.InterAppBridgeResultPayload result)
        {
            if (string.IsNullOrWhiteSpace(result.PayloadJson))
            {
                return string.Empty;
            }

            try
            {
                using var document = JsonDocument.Parse(result.PayloadJson);
                return document.RootElement.TryGetProperty("value", out JsonElement value)
                    ? value.GetString()?.Trim() ?? string.Empty
                    : string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Cancellation is not caught here, so it reaches the caller as an
        /// OperationCanceledException; only the timeout becomes a DALRARA_RESPONSE_TIMEOUT failure.
        /// </summary>
        private async Task<Ralmenix.Shared.InterAppBridgeResultPayload> SendSingleResultCallAsync(string method, string payloadJson, CancellationToken cancellationToken)
        {
            PendingBridgeRequest pending = CreatePendingRequest(method, waitsForCompletion: false);
            if (!await SendBridgeMessageAsync(pending.MessageId, method, payloadJson, cancellationToken))
            {
                pendingRequests.TryRemove(pending.MessageId, out _);
                return CreateFailure(method, "DALRARA_PIPE_UNAVAILABLE", $"DalraRa에 {method} 요청을 전달하지 못했습니다.");
            }

            try
            {
                return await pending.ImmediateResult.Task.WaitAsync(ImmediateResponseTimeout, cancellationToken);
            }
            catch (TimeoutException)
            {
                pendingRequests.TryRemove(pending.MessageId, out _);
                return CreateFailure(method, "DALRARA_RESPONSE_TIMEOUT", $"DalraRa의 {method} 응답 시간을 초과했습니다.");
            }
        }

        private PendingBridgeRequest CreatePendingRequest(string method, bool waitsForCompletion)
        {
            // The "D" format gives the 36-character hyphenated GUID, which is used both as the
            // dictionary key and as the outgoing message id.
            var pending = new PendingBridgeRequest(Guid.NewGuid().ToString("D"), method, waitsForCompletion);
            pendingRequests[pending.MessageId] = pending;
            return pending;
        }

        private Task<bool> SendBridgeMessageAsync(string messageId, string method, string payloadJson, CancellationToken cancellationToken)
        {
            // The call payload names SytaVex as the caller, with the method and its raw JSON
            // arguments.
            var payload = Ralmenix.Shared.InterAppBridgeCallPayload.Create(
                Ralmenix.Shared.RalmenixAppIds.SytaVex,
                "SytaVex",
                "local://sytavex",
                method,
                payloadJson,
                true);
            // ReplyToMessageId is null because this is a request, and the message is stamped with
            // the current KST time.
            var message = new Ralmenix.Shared.InterAppMessage(
                Ralmenix.Shared.InterAppMessage.CurrentProtocolVersion,
                messageId,
                Ralmenix.Shared.RalmenixAppIds.SytaVex,
                Ralmenix.Shared.RalmenixAppIds.DalraRa,
                Ralmenix.Shared.InterAppMessageTypes.AppBridgeCall,
                null,
                Ralmenix.Shared.KstTime.NowIsoString(),
                JsonSerializer.Serialize(payload, JsonOptions));
            return pipe.TrySendAsync(message, cancellationToken);
        }

        /// <summary>
        /// Tells a completion callback apart from an acknowledgement. A blank payload counts only
        /// when the message is "MS:OK" in any case; otherwise the payload's callbackType must be
        /// "inputLaser". Unparsable JSON or a non-object root yields false, so that reply is
        /// treated as an acknowledgement.
        /// </summary>
        private static bool IsInputLaserResult(Ralmenix.Shared.InterAppBridgeResultPayload result)
        {
            if (string.IsNullOrWhiteSpace(result.PayloadJson))
            {
                return string.Equals(result.Message, "MS:OK", StringComparison.OrdinalIgnoreCase);
            }

            try
            {
                using JsonDocument document = JsonDocument.Parse(result.PayloadJson);
                return document.RootElement.TryGetProperty("callbackType", out JsonElement callbackType) &&
                       string.Equals(callbackType.GetString(), "inputLaser", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private static Ralmenix.Shared.InterAppBridgeResultPayload CreateFailure(string method, string errorCode, string message)
        {
            // Failure payloads carry no JSON, so ReadResultValue returns empty for them.
            return Ralmenix.Shared.InterAppBridgeResultPayload.Create(method, false, message, errorCode, null);
        }

        /// <summary>
        /// Both sources run continuations asynchronously, so code awaiting these tasks does not run
        /// inline on the thread that calls TrySetResult inside HandleMessage.
        /// </summary>
        private sealed class PendingBridgeRequest
        {
            public PendingBridgeRequest(string messageId, string method, bool waitsForCompletion)
            {
                MessageId = messageId;
                Method = method;
                WaitsForCompletion = waitsForCompletion;
            }

            public string MessageId { get; }
            public string Method { get; }
            public bool WaitsForCompletion { get; }
            public TaskCompletionSource<Ralmenix.Shared.InterAppBridgeResultPayload> ImmediateResult { get; } =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            public TaskCompletionSource<Ralmenix.Shared.InterAppBridgeResultPayload> CompletionResult { get; } =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Shape of the laserRuntimeContext reply; ObjName is exposed as ObjectName in the result
        /// record.
        /// </summary>
        private sealed record LaserRuntimeContextPayload(
            bool HasContext,
            string SerialHead,
            int NextStartNo,
            int Digits,
            string ObjName,
            string Status,
            string UpdatedAt);
    }
