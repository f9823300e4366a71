using System;
using System.Collections.Generic;

namespace Ralmenix.Shared;

/// <summary>
/// Builds the client's User-Agent text: "Ralmenix/{version} (platform=…; device=…)", optionally
/// followed by the MES ids and the browser's Chromium version. It holds no line breaks, so it can
/// be sent as an HTTP header.
/// </summary>
internal static class ClientUserAgentProvider
{
    private const string DeviceMarker = "device=";

    public static string Build(string platform, string clientVersion, string deviceGuid)
    {
        return $"Ralmenix/{Clean(clientVersion)} (platform={Clean(platform)}; {DeviceMarker}{Clean(deviceGuid)})";
    }

    /// <summary>
    /// Rebuilds the text for the same device: the device id is carried over from the current text.
    /// </summary>
    public static string RefreshUuids(
        string? currentUserAgent,
        string platform,
        string clientVersion,
        IReadOnlyList<string> mesUuids,
        string? chromiumVersion)
    {
        var head = Build(platform, clientVersion, ReadDeviceGuid(currentUserAgent));
        head = head[..^1];
        if (mesUuids.Count > 0)
        {
            head += "; mes=" + Clean(string.Join(",", mesUuids));
        }

        if (!string.IsNullOrWhiteSpace(chromiumVersion))
        {
            head += "; chromium=" + Clean(chromiumVersion);
        }

        return head + ")";
    }

    private static string ReadDeviceGuid(string? userAgent)
    {
        var text = userAgent ?? string.Empty;
        var start = text.IndexOf(DeviceMarker, StringComparison.Ordinal);
        if (start < 0)
        {
            return string.Empty;
        }

        start += DeviceMarker.Length;
        var end = text.IndexOfAny(new[] { ';', ')' }, start);
        return end < 0 ? text[start..] : text[start..end];
    }

    private static string Clean(string value)
    {
        return value.Replace("\r", string.Empty).Replace("\n", string.Empty).Replace(";", string.Empty).Replace(")", string.Empty).Trim();
    }
}
