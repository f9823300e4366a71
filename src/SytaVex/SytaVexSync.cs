/*
 * Uploads locally stored marking history to an HTTP endpoint in batches and keeps that endpoint
 * address in local config. SyncPendingAsync pages pending rows by history id and turns each row's
 * time into KST text through SytaVexTimestampFormatter. It posts each batch and deletes only the
 * rows the server's answer confirms, then records a message on every other row. TryCreateEndpoint
 * checks addresses both for the sync and when SytaVexSyncEndpointStore loads the saved value.
 */
using System;
using System.Globalization;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
using Ralmenix.Shared;

namespace SytaVex;

/// <summary>
/// The same shape is sent and received: requests always carry db_saved false, and the server's copy
/// says which rows it stored.
/// </summary>
internal sealed record SytaVexSyncApiItem(
    [property: JsonPropertyName("marked_at")]
    string MarkedAt,
    [property: JsonPropertyName("marking_number")]
    string MarkingNumber,
    [property: JsonPropertyName("laser_identifier")]
    string LaserIdentifier,
    [property: JsonPropertyName("db_saved")]
    bool DbSaved);

/// <summary>
/// Both public methods differ only on failure: display falls back to the raw text, while the API
/// path throws a FormatException that SyncPendingAsync catches row by row.
/// </summary>
internal static class SytaVexTimestampFormatter
{
    private const string KstDateTimeFormat = "yyyy-MM-dd HH:mm:ss";

    public static string FormatForDisplay(string timestamp)
    {
        return TryFormatKst(timestamp, out var formattedTimestamp)
            ? formattedTimestamp
            : timestamp;
    }

    public static string FormatForApi(string timestamp)
    {
        if (TryFormatKst(timestamp, out var formattedTimestamp))
        {
            return formattedTimestamp;
        }

        throw new FormatException($"마킹 완료 시간 형식을 확인할 수 없습니다: {timestamp}");
    }

    /// <summary>
    /// Text already in the exact "yyyy-MM-dd HH:mm:ss" form is taken as KST and only reformatted.
    /// Otherwise it is parsed only when it carries an explicit offset, then shifted to
    /// KstTime.Offset.
    /// </summary>
    private static bool TryFormatKst(string timestamp, out string formattedTimestamp)
    {
        // Null becomes empty text, which fails both parses and yields false.
        var normalizedTimestamp = (timestamp ?? string.Empty).Trim();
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

        // Without the offset check, DateTimeOffset.TryParse would assume the machine's local
        // offset for zone-less text.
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

    /// <summary>
    /// For text ending in "T10:00:00+09:00", the last six characters are "+09:00". The sign is at
    /// index 0, the colon at 3, and digits at 1–2 and 4–5, so it returns true.
    /// </summary>
    private static bool HasExplicitOffset(string timestamp)
    {
        if (timestamp.EndsWith('Z'))
        {
            return true;
        }

        // Anything shorter cannot hold "±hh:mm", and this also keeps the [^6..] slice in range.
        if (timestamp.Length < 6)
        {
            return false;
        }

        var candidate = timestamp[^6..];
        // NumberStyles.None lets only plain digits through. Hour and minute values are not
        // range-checked here.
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

/// <summary>
/// Uploads the pending history as a JSON array of SytaVexSyncApiItem to the saved address. The
/// server answers with the same items, and db_saved marks those it stored; only they are deleted
/// locally.
/// </summary>
internal sealed class SytaVexSyncService
{
    /// <summary>
    /// Upper limit on rows fetched and posted per request.
    /// </summary>
    private const int BatchSize = 100;
    private readonly HttpClient httpClient = new();

    /// <summary>
    /// Accepts only trimmed absolute http or https addresses. On false, endpoint is null despite
    /// its non-nullable type.
    /// </summary>
    public static bool TryCreateEndpoint(string? text, out Uri endpoint)
    {
        if (Uri.TryCreate((text ?? string.Empty).Trim(), UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            endpoint = uri;
            return true;
        }

        endpoint = null!;
        return false;
    }

    /// <summary>
    /// Never throws: the caller has no catch, so every failure comes back as a result.
    /// </summary>
    public async Task<SytaVexSyncResult> SyncPendingAsync(
        SytaVexMarkingStore store,
        Uri endpoint,
        IProgress<SytaVexSyncProgress>? progress,
        CancellationToken cancellationToken)
    {
        var attempted = 0;
        var synced = 0;
        try
        {
            store.DeletePreviouslySyncedHistory();
            // Setting afterId to the last row's HistoryId moves the loop past each batch even when
            // its rows stay pending. The loop ends when a fetch comes back empty.
            long afterId = 0;
            IReadOnlyList<SytaVexHistoryItem> batch;
            while ((batch = store.GetPendingBatchAfter(afterId, BatchSize)).Count > 0)
            {
                afterId = batch[^1].HistoryId;
                // Rows skipped for a bad timestamp still count as attempted, so they push the run
                // into partial failure.
                attempted += batch.Count;
                // (marking_number, laser_identifier) is unique locally, so it finds the sent row
                // again in the answer.
                var sentIds = new Dictionary<(string, string), long>();
                var items = new List<SytaVexSyncApiItem>();
                foreach (var row in batch)
                {
                    try
                    {
                        items.Add(new SytaVexSyncApiItem(
                            SytaVexTimestampFormatter.FormatForApi(row.MarkedAt),
                            row.MarkingNumber,
                            row.LaserIdentifier,
                            false));
                        sentIds[(row.MarkingNumber, row.LaserIdentifier)] = row.HistoryId;
                    }
                    catch (FormatException exception)
                    {
                        // The row keeps its error message and is left out of the request.
                        store.MarkSyncAttempt([row.HistoryId], exception.Message);
                    }
                }

                // When every row in the batch failed formatting, no request is sent and paging
                // continues.
                if (items.Count == 0)
                {
                    progress?.Report(new SytaVexSyncProgress(attempted, synced));
                    continue;
                }

                List<SytaVexSyncApiItem>? answered;
                try
                {
                    using var response = await httpClient.PostAsJsonAsync(endpoint, items, cancellationToken);
                    response.EnsureSuccessStatusCode();
                    answered = await response.Content.ReadFromJsonAsync<List<SytaVexSyncApiItem>>(cancellationToken);
                }
                catch (Exception exception)
                {
                    // Only rows that went into the request get the exception text. The run stops
                    // here, and later batches are not fetched.
                    store.MarkSyncAttempt(sentIds.Values, exception.Message);
                    progress?.Report(new SytaVexSyncProgress(attempted, synced));
                    return new SytaVexSyncResult(false, attempted, synced, "서버 동기화에 실패했습니다: " + exception.Message);
                }

                // A null response body is treated as an empty answer, so every sent row stays
                // unconfirmed.
                foreach (var item in answered ?? [])
                {
                    // Thanks to short-circuiting, Remove runs only for db_saved items. Remove also
                    // stops a repeated answer item from counting twice.
                    if (item.DbSaved && sentIds.Remove((item.MarkingNumber, item.LaserIdentifier), out var historyId) &&
                        store.DeleteAfterServerSaved(historyId))
                    {
                        synced++;
                    }
                }

                // What remains are sent rows missing from the answer or answered with db_saved
                // false. Rows removed above whose local delete returned false are not marked.
                store.MarkSyncAttempt(sentIds.Values, "서버 저장 확인을 받지 못했습니다.");
                progress?.Report(new SytaVexSyncProgress(attempted, synced));
            }

            // Having no pending rows counts as success.
            if (attempted == 0)
            {
                return new SytaVexSyncResult(true, 0, 0, "동기화할 마킹 이력이 없습니다.");
            }

            // Success needs every fetched row deleted. For example, 150 attempted and 149 synced
            // gives a partial-failure result.
            return synced == attempted
                ? new SytaVexSyncResult(true, attempted, synced, $"서버 동기화 완료: {synced}개")
                : new SytaVexSyncResult(false, attempted, synced, $"서버 동기화 일부 실패: 시도 {attempted}개 / 완료 {synced}개");
        }
        catch (Exception exception)
        {
            // Covers store exceptions and any other failure outside the HTTP block, reporting the
            // counts reached so far.
            return new SytaVexSyncResult(false, attempted, synced, "서버 동기화 중 오류가 발생했습니다: " + exception.Message);
        }
    }
}

/// <summary>
/// Keeps the sync address in local.db, as SytaVexMachineIdentifierStore keeps the laser
/// identifier.
/// </summary>
internal sealed class SytaVexSyncEndpointStore
{
    private const string ConfigKey = "sync_endpoint";
    private const string AppId = RalmenixAppIds.SytaVex;
    private readonly LocalAppConfigStore localConfigStore = new();

    /// <summary>
    /// No address is built in, so a missing or invalid stored value gives empty text.
    /// </summary>
    public string LoadOrDefault()
        => SytaVexSyncService.TryCreateEndpoint(localConfigStore.TryGetOwnedConfig(AppId, ConfigKey), out var endpoint)
            ? endpoint.AbsoluteUri
            : string.Empty;

    /// <summary>
    /// Stores AbsoluteUri, the same form that LoadOrDefault returns. No validation happens here.
    /// </summary>
    public void Save(Uri endpoint)
    {
        localConfigStore.SaveOwnedConfig(AppId, ConfigKey, endpoint.AbsoluteUri);
    }
}
