using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Ralmenix.Shared;

namespace SytaVex;

internal sealed record SytaVexSyncApiItem(
    [property: JsonPropertyName("marked_at")]
    string MarkedAt,
    [property: JsonPropertyName("marking_number")]
    string MarkingNumber,
    [property: JsonPropertyName("laser_identifier")]
    string LaserIdentifier,
    [property: JsonPropertyName("db_saved")]
    bool DbSaved);

internal static class SytaVexTimestampFormatter
{
    private const string KstDateTimeFormat = "yyyy-MM-dd HH:mm:ss";

    public static string FormatForDisplay(string timestamp)
    {
        return TryFormatKst(timestamp, out var formattedTimestamp)
            ? formattedTimestamp
            : timestamp;
    }

    /// <summary>
    /// Sending throws on an unreadable time, while display falls back to the raw text.
    /// </summary>
    public static string FormatForApi(string timestamp)
    {
        if (TryFormatKst(timestamp, out var formattedTimestamp))
        {
            return formattedTimestamp;
        }

        throw new FormatException($"마킹 완료 시간 형식을 확인할 수 없습니다: {timestamp}");
    }

    private static bool TryFormatKst(string timestamp, out string formattedTimestamp)
    {
        // Null becomes empty, which fails both parses.
        var normalizedTimestamp = (timestamp ?? string.Empty).Trim();
        // A string in the exact format with no offset is taken as already being Korean time and is
        // kept as it is.
        if (DateTime.TryParseExact(
            normalizedTimestamp,
            KstDateTimeFormat,
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var kstTimestamp))
        {
            formattedTimestamp = kstTimestamp.ToString(KstDateTimeFormat, CultureInfo.InvariantCulture);
            return true;
        }

        // Without an explicit offset, DateTimeOffset.TryParse would assume the machine's local
        // offset, so such strings are refused here instead of being shifted by a guessed zone.
        if (HasExplicitOffset(normalizedTimestamp) &&
            DateTimeOffset.TryParse(
                normalizedTimestamp,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces,
                out var offsetTimestamp))
        {
            formattedTimestamp = offsetTimestamp
                .ToOffset(KstTime.Offset)
                .ToString(KstDateTimeFormat, CultureInfo.InvariantCulture);
            return true;
        }

        formattedTimestamp = string.Empty;
        return false;
    }

    private static bool HasExplicitOffset(string timestamp)
    {
        if (timestamp.EndsWith('Z'))
        {
            return true;
        }

        if (timestamp.Length < 6)
        {
            return false;
        }

        // The last six characters must read as sign, two digits, colon, two digits, such as
        // "+09:00". The digit ranges are not checked.
        var candidate = timestamp[^6..];
        return (candidate[0] == '+' || candidate[0] == '-') &&
            candidate[3] == ':' &&
            int.TryParse(candidate.AsSpan(1, 2), NumberStyles.None, CultureInfo.InvariantCulture, out _) &&
            int.TryParse(candidate.AsSpan(4, 2), NumberStyles.None, CultureInfo.InvariantCulture, out _);
    }
}

internal sealed record SytaVexSyncResult(
    bool IsSuccess,
    int AttemptedCount,
    int SyncedCount,
    string Message);

internal sealed record SytaVexSyncProgress(
    int AttemptedCount,
    int SyncedCount);
