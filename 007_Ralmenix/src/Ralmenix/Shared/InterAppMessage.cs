using System.Text.Json;

namespace Ralmenix.Shared;

internal sealed record InterAppMessage(
    int ProtocolVersion,
    string MessageId,
    string FromAppId,
    string ToAppId,
    string MessageType,
    string? ReplyToMessageId,
    string SentAtUtc,
    string? PayloadJson)
{
    public const int CurrentProtocolVersion = 1;

    /// <summary>
    /// Case-insensitive matching lets camelCase JSON such as "appId" bind to record parameters like
    /// AppId.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true
    };

    public static InterAppMessage Create(
        string fromAppId,
        string toAppId,
        string messageType,
        string? payloadJson = null,
        string? replyToMessageId = null)
    {
        return new InterAppMessage(
            CurrentProtocolVersion,
            Guid.NewGuid().ToString("D"),
            fromAppId,
            toAppId,
            messageType,
            replyToMessageId,
            KstTime.NowIsoString(),
            payloadJson);
    }

    public TPayload? DeserializePayload<TPayload>()
    {
        // A null, empty or whitespace-only payload returns default without parsing: null for
        // reference types, zero for value types.
        if (string.IsNullOrWhiteSpace(PayloadJson))
        {
            return default;
        }

        return JsonSerializer.Deserialize<TPayload>(PayloadJson, PayloadJsonOptions);
    }
}

internal sealed class InterAppMessageReceivedEventArgs : EventArgs
{
    public InterAppMessageReceivedEventArgs(InterAppMessage message)
    {
        Message = message;
    }

    public InterAppMessage Message { get; }

    public bool Handled { get; set; }
}

internal sealed class InterAppMessageSendingEventArgs : EventArgs
{
    public InterAppMessageSendingEventArgs(InterAppMessage message)
    {
        Message = message;
    }

    /// <summary>
    /// Settable so a sending handler can replace the message; the record is immutable, so edits
    /// mean a new instance.
    /// </summary>
    public InterAppMessage Message { get; set; }
}
