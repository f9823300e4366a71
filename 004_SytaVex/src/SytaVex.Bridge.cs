using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Text.Json;
using System.Threading.Tasks;
using Ralmenix.Shared;

namespace SytaVex;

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
        // Failures never carry a context; strings are empty, not null, and numbering fields zero.
        return new SytaVexRuntimeContextResult(false, false, message, string.Empty, 0, 0, string.Empty, string.Empty, string.Empty);
    }
}

/// <summary>
/// Acceptance and completion are separate tasks, awaitable independently.
/// </summary>
internal sealed record SytaVexDataOperation(
    string MessageId,
    Task<InterAppBridgeResultPayload> Accepted,
    Task<InterAppBridgeResultPayload> Completed);
