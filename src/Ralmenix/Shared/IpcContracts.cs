/*
 * Defines the message envelope passed between the suite's apps and the event-argument types that
 * carry one message. Create stamps the current protocol version, a fresh GUID id and a send time
 * from KstTime.NowIsoString. The payload stays raw JSON until a receiver calls DeserializePayload
 * with the type it expects.
 */
using System;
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
    /// Case-insensitive matching lets payload property names bind whatever their casing.
    /// </summary>
    private static readonly JsonSerializerOptions PayloadJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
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
        // A null, empty or whitespace payload returns default (null for reference types) instead
        // of letting the deserializer throw.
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
    /// This property has a setter, unlike the received-event args, so a sending handler can put a
    /// different message in place.
    /// </summary>
    public InterAppMessage Message { get; set; }
}
