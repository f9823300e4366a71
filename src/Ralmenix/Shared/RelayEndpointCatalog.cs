/*
 * Turns an optional relay base address into either the client WebSocket endpoint or an HTTP
 * endpoint on the same host. Both builders go through NormalizeBaseUri, which strips the base
 * path, query and fragment and maps the scheme before the route is resolved.
 */
using System;

namespace Ralmenix.Shared;

internal static class RelayEndpointCatalog
{
    public const string DefaultRelayHttpBaseUrl = "https://signal.example";

    public static Uri BuildClientWebSocketUri(Uri relayBaseUri)
    {
        var normalizedBase = NormalizeBaseUri(relayBaseUri, toWebSocketScheme: true);
        // The leading slash makes this path replace any base path rather than append to it.
        return new Uri(normalizedBase, ApiRouteCatalog.ClientRelayRoot);
    }

    public static Uri BuildHttpUri(Uri relayBaseUri, string relativePath)
    {
        return new Uri(NormalizeBaseUri(relayBaseUri, toWebSocketScheme: false), relativePath);
    }

    private static Uri NormalizeBaseUri(Uri? relayBaseUri, bool toWebSocketScheme)
    {
        var builder = new UriBuilder(relayBaseUri ?? new Uri(DefaultRelayHttpBaseUrl))
        {
            Query = string.Empty,
            Fragment = string.Empty,
            Path = string.Empty,
        };

        if (toWebSocketScheme)
        {
            // Unrecognised schemes fall back to the secure variant: wss here, https below.
            builder.Scheme = builder.Scheme.ToLowerInvariant() switch
            {
                "http" => "ws",
                "https" => "wss",
                "ws" => "ws",
                "wss" => "wss",
                _ => "wss",
            };
        }
        else
        {
            builder.Scheme = builder.Scheme.ToLowerInvariant() switch
            {
                "ws" => "http",
                "wss" => "https",
                "http" => "http",
                "https" => "https",
                _ => "https",
            };
        }

        return builder.Uri;
    }
}
