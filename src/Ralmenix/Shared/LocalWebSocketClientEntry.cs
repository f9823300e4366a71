/*
 * Immutable record describing a configured WebSocket client, reached through a single URL.
 */
namespace Ralmenix.Shared;

internal sealed record LocalWebSocketClientEntry(
    long Id,
    string ClientKey,
    string OwnerApp,
    string MesUuid,
    string WebSocketUrl,
    bool ServiceAutoStart,
    bool IsEnabled,
    int SortOrder);
