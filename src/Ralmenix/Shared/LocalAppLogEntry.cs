/*
 * Immutable record of one logged message between two apps, with timestamp kept as text.
 */
namespace Ralmenix.Shared;

/// <summary>
/// As a positional record, two entries are equal when all seven fields match.
/// </summary>
internal sealed record LocalAppLogEntry(
    long LogId,
    string FromAppId,
    string ToAppId,
    string MessageType,
    string MessageId,
    string PayloadJson,
    string CreatedAt);
