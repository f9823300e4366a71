using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Ralmenix.Shared;

internal sealed class LocalAppConfigStore
{
    private const string IsDeveloperDeviceConfigKey = "is_developer_device";
    private const int BusyTimeoutSeconds = 10;
    private const int LockRetryCount = 5;
    private const int LockRetryDelayMilliseconds = 200;
    private const string DatabaseFileName = "local.db";
    private static bool providerInitialized;
    private static readonly object ProviderSync = new();

    private readonly string connectionString;

    /// <summary>
    /// Order matters: the provider must be set up before the connection string is used, and
    /// Initialize creates the schema before any public method can run a query.
    /// </summary>
    public LocalAppConfigStore()
    {
        EnsureProviderInitialized();
        var databasePath = WindowsAppStoragePaths.ResolveDatabasePath(DatabaseFileName);
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = BusyTimeoutSeconds
        }.ToString();
        Initialize();
    }

    /// <summary>
    /// Returns a stable device UUID in uppercase "D" form. An existing value that parses as a Guid
    /// but is stored differently, for example lowercase or wrapped in braces, is rewritten in
    /// canonical form. A missing or unparseable value is replaced with a new Guid. The read and the
    /// write are separate retried operations, not one transaction.
    /// </summary>
    public string GetOrCreateUppercaseUuid(string key)
    {
        var existingValue = TryGetConfig(key);
        if (Guid.TryParse(existingValue, out var existingGuid))
        {
            // Example: "{1a2b3c4d-0000-0000-0000-00000000abcd}" becomes
            // "1A2B3C4D-0000-0000-0000-00000000ABCD".
            var normalizedUuid = existingGuid.ToString("D").ToUpperInvariant();
            if (!string.Equals(existingValue, normalizedUuid, StringComparison.Ordinal))
            {
                SaveConfig(key, normalizedUuid);
            }

            return normalizedUuid;
        }

        var createdValue = Guid.NewGuid().ToString("D").ToUpperInvariant();
        SaveConfig(key, createdValue);
        return createdValue;
    }

    public void SaveConfig(string key, string value)
    {
        // The return value 0 only satisfies the generic Func<T> signature of ExecuteWithRetry.
        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO app_instance(config_key, config_value, updated_at)
VALUES ($key, $value, $updatedAt)
ON CONFLICT(config_key) DO UPDATE SET
    config_value = excluded.config_value,
    updated_at = excluded.updated_at;
""";
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);
            command.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
            command.ExecuteNonQuery();

            // Every SaveConfig call also seeds the developer-device flag as "0", but only if no
            // row for it exists yet. INSERT OR IGNORE on the primary key leaves an existing value,
            // including "1", untouched. This runs on the same connection, right after the main
            // upsert.
            using var seedCommand = connection.CreateCommand();
            seedCommand.CommandText = """
INSERT OR IGNORE INTO app_instance(config_key, config_value, updated_at)
VALUES ($key, $value, $updatedAt);
""";
            seedCommand.Parameters.AddWithValue("$key", IsDeveloperDeviceConfigKey);
            seedCommand.Parameters.AddWithValue("$value", "0");
            seedCommand.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
            seedCommand.ExecuteNonQuery();
            return 0;
        });
    }

    public string? TryGetConfig(string key)
    {
        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT config_value
FROM app_instance
WHERE config_key = $key
LIMIT 1;
""";
            command.Parameters.AddWithValue("$key", key);
            return command.ExecuteScalar()?.ToString();
        });
    }

    /// <summary>
    /// Lookup order: the device-wide app_instance value first, then each app's owned value in the
    /// order given. Blank or whitespace app ids are skipped. A null appIds array is treated as
    /// empty.
    /// </summary>
    public string? TryGetConfigOrOwnedConfig(string key, params string[] appIds)
    {
        var primaryValue = TryGetConfig(key);
        if (!string.IsNullOrWhiteSpace(primaryValue))
        {
            return primaryValue;
        }

        foreach (var appId in appIds ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                continue;
            }

            var ownedValue = TryGetOwnedConfig(appId, key);
            if (!string.IsNullOrWhiteSpace(ownedValue))
            {
                return ownedValue;
            }
        }

        // When nothing non-blank is found, this returns the original primary value, which may be
        // null or whitespace, not an empty string.
        return primaryValue;
    }

    public IReadOnlyList<LocalAppMesMappingEntry> GetAppMesMappings(string clientUuid)
    {
        // The client UUID is trimmed and uppercased the same way ReplaceAppMesMappings stores it.
        // Without this, a lowercase argument would match no rows.
        var normalizedClientUuid = (clientUuid ?? string.Empty).Trim().ToUpperInvariant();
        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // Primary mappings come first, then sort_order, then mes_uuid, so callers can take the
            // first row as the default mapping.
            command.CommandText = """
SELECT
    id,
    sitecode,
    client_uuid,
    mes_uuid,
    factorycode,
    locationidx,
    lineidx,
    processidx,
    facilityidx,
    is_primary,
    is_enabled,
    sort_order
FROM app_mes_mapping
WHERE client_uuid = $clientUuid
ORDER BY is_primary DESC, sort_order ASC, mes_uuid ASC;
""";
            command.Parameters.AddWithValue("$clientUuid", normalizedClientUuid);

            var items = new List<LocalAppMesMappingEntry>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                items.Add(new LocalAppMesMappingEntry(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetInt32(5),
                    reader.GetInt32(6),
                    reader.GetInt32(7),
                    reader.GetInt32(8),
                    reader.GetInt32(9) == 1,
                    reader.GetInt32(10) == 1,
                    reader.GetInt32(11)));
            }

            return items;
        });
    }

    /// <summary>
    /// Replaces every mapping of one client inside a single transaction. The delete and all inserts
    /// commit together. If any insert fails, the whole replacement is rolled back and the old rows
    /// stay.
    /// </summary>
    public void ReplaceAppMesMappings(string clientUuid, IReadOnlyList<LocalAppMesMappingEntry> mappings)
    {
        var normalizedClientUuid = (clientUuid ?? string.Empty).Trim().ToUpperInvariant();
        var normalizedMappings = mappings ?? Array.Empty<LocalAppMesMappingEntry>();

        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            using (var deleteCommand = connection.CreateCommand())
            {
                deleteCommand.Transaction = transaction;
                deleteCommand.CommandText = """
DELETE FROM app_mes_mapping
WHERE client_uuid = $clientUuid;
""";
                deleteCommand.Parameters.AddWithValue("$clientUuid", normalizedClientUuid);
                deleteCommand.ExecuteNonQuery();
            }

            // mes_uuid is unique across all clients, and each client's facility tuple is unique
            // too. An entry whose mes_uuid belongs to another client, or two entries with the same
            // tuple, make the insert fail. That error is not a lock, so it is not retried.
            foreach (var mapping in normalizedMappings)
            {
                using var insertCommand = connection.CreateCommand();
                insertCommand.Transaction = transaction;
                insertCommand.CommandText = """
    INSERT INTO app_mes_mapping (
        id,
        sitecode,
        client_uuid,
        mes_uuid,
        factorycode,
        locationidx,
        lineidx,
        processidx,
        facilityidx,
        is_primary,
        is_enabled,
        sort_order,
        created_at,
        updated_at
    ) VALUES (
        $id,
        $sitecode,
        $clientUuid,
        $mesUuid,
        $factorycode,
        $locationidx,
        $lineidx,
        $processidx,
        $facilityidx,
        $isPrimary,
        $isEnabled,
        $sortOrder,
        $now,
        $now
    );
""";
                // Negative ids and indexes are clamped to 0. Since id is the INTEGER PRIMARY KEY,
                // two entries that both end up with id 0 collide.
                insertCommand.Parameters.AddWithValue("$id", Math.Max(0L, mapping.Id));
                insertCommand.Parameters.AddWithValue("$sitecode", (mapping.Sitecode ?? string.Empty).Trim());
                insertCommand.Parameters.AddWithValue("$clientUuid", normalizedClientUuid);
                // mes_uuid is trimmed and uppercased so the unique index compares values in one
                // form.
                insertCommand.Parameters.AddWithValue("$mesUuid", (mapping.MesUuid ?? string.Empty).Trim().ToUpperInvariant());
                insertCommand.Parameters.AddWithValue("$factorycode", (mapping.FactoryCode ?? string.Empty).Trim());
                insertCommand.Parameters.AddWithValue("$locationidx", Math.Max(0, mapping.LocationIdx));
                insertCommand.Parameters.AddWithValue("$lineidx", Math.Max(0, mapping.LineIdx));
                insertCommand.Parameters.AddWithValue("$processidx", Math.Max(0, mapping.ProcessIdx));
                insertCommand.Parameters.AddWithValue("$facilityidx", Math.Max(0, mapping.FacilityIdx));
                insertCommand.Parameters.AddWithValue("$isPrimary", mapping.IsPrimary ? 1 : 0);
                insertCommand.Parameters.AddWithValue("$isEnabled", mapping.IsEnabled ? 1 : 0);
                insertCommand.Parameters.AddWithValue("$sortOrder", Math.Max(0, mapping.SortOrder));
                insertCommand.Parameters.AddWithValue("$now", KstTime.NowIsoString());
                insertCommand.ExecuteNonQuery();
            }

            transaction.Commit();
            return 0;
        });
    }

    public void SaveOwnedConfig(string appId, string key, string value)
    {
        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO app_config(app_id, config_key, config_value, updated_at)
VALUES ($appId, $key, $value, $updatedAt)
ON CONFLICT(app_id, config_key) DO UPDATE SET
    config_value = excluded.config_value,
    updated_at = excluded.updated_at;
""";
            command.Parameters.AddWithValue("$appId", appId);
            command.Parameters.AddWithValue("$key", key);
            command.Parameters.AddWithValue("$value", value);
            command.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
            command.ExecuteNonQuery();
            return 0;
        });
    }

    public string? TryGetOwnedConfig(string appId, string key)
    {
        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT config_value
FROM app_config
WHERE app_id = $appId
  AND config_key = $key
LIMIT 1;
""";
            command.Parameters.AddWithValue("$appId", appId);
            command.Parameters.AddWithValue("$key", key);
            return command.ExecuteScalar()?.ToString();
        });
    }

    public void InsertAppLog(string fromAppId, string toAppId, string messageType, string messageId, string payloadJson)
    {
        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
INSERT INTO app_client_log(from_app_id, to_app_id, message_type, message_id, payload_json, created_at)
VALUES ($fromAppId, $toAppId, $messageType, $messageId, $payloadJson, $createdAt);
""";
            command.Parameters.AddWithValue("$fromAppId", fromAppId);
            command.Parameters.AddWithValue("$toAppId", toAppId);
            command.Parameters.AddWithValue("$messageType", messageType);
            command.Parameters.AddWithValue("$messageId", messageId ?? string.Empty);
            command.Parameters.AddWithValue("$payloadJson", payloadJson ?? string.Empty);
            command.Parameters.AddWithValue("$createdAt", KstTime.NowIsoString());
            command.ExecuteNonQuery();
            return 0;
        });
    }

    public IReadOnlyList<LocalAppLogEntry> ListOldestAppLogs(int limit)
    {
        // Clamps the batch size to 1..500. A limit of 0 or less still returns one row, and 10000
        // returns 500.
        limit = Math.Max(1, Math.Min(limit, 500));
        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT log_id, from_app_id, to_app_id, message_type, message_id, payload_json, created_at
FROM app_client_log
ORDER BY created_at ASC, log_id ASC
LIMIT $limit;
""";
            command.Parameters.AddWithValue("$limit", limit);
            using var reader = command.ExecuteReader();
            var items = new List<LocalAppLogEntry>();
            while (reader.Read())
            {
                items.Add(new LocalAppLogEntry(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetString(6)));
            }

            return items;
        });
    }

    public void DeleteAppLogs(IEnumerable<long> logIds)
    {
        // Duplicates are removed so each id gets a single parameter. An empty input returns before
        // any connection is opened.
        var ids = logIds.Distinct().ToArray();
        if (ids.Length == 0)
        {
            return;
        }

        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            // Builds one named parameter per id, for example "$id0, $id1, $id2". Values are never
            // concatenated into the SQL.
            var parameterNames = ids.Select((_, index) => $"$id{index}").ToArray();
            command.CommandText = $"DELETE FROM app_client_log WHERE log_id IN ({string.Join(", ", parameterNames)});";
            for (var index = 0; index < ids.Length; index++)
            {
                command.Parameters.AddWithValue(parameterNames[index], ids[index]);
            }

            command.ExecuteNonQuery();
            transaction.Commit();
            return 0;
        });
    }

    public int DeleteAppLogsOlderThan(DateTimeOffset threshold)
    {
        // The threshold is shifted to the KstTime offset and written in round-trip "O" form. The
        // comparison against created_at is textual, so it orders correctly only when both sides
        // use the same offset and layout.
        var normalizedThreshold = threshold.ToOffset(KstTime.Offset).ToString("O");
        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
DELETE FROM app_client_log
WHERE created_at < $threshold;
""";
            command.Parameters.AddWithValue("$threshold", normalizedThreshold);
            // Returns the number of log rows removed.
            return command.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// siteValues is enumerated before the database is touched. A null sequence throws here, not
    /// inside the retry.
    /// </summary>
    public void ReplaceSitecodeValues(string sitecode, IEnumerable<LocalSitecodeValueEntry> siteValues)
    {
        var normalizedSitecode = (sitecode ?? string.Empty).Trim();
        var rows = siteValues.ToArray();

        _ = ExecuteWithRetry(() =>
        {
            var deletedRowCount = 0;
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            using (var deleteCommand = connection.CreateCommand())
            {
                deleteCommand.Transaction = transaction;
                // The delete matches sitecode case-insensitively, so rows stored as "ab" are
                // cleared for "AB". New rows are stored with the trimmed casing the caller passed.
                deleteCommand.CommandText = """
DELETE FROM app_sitecode_value
WHERE sitecode COLLATE NOCASE = $sitecode;
""";
                deleteCommand.Parameters.AddWithValue("$sitecode", normalizedSitecode);
                deletedRowCount = deleteCommand.ExecuteNonQuery();
            }

            foreach (var row in rows)
            {
                using var insertCommand = connection.CreateCommand();
                insertCommand.Transaction = transaction;
                // INSERT OR REPLACE keyed on id: if the input repeats an id, the last row with
                // that id wins instead of failing the transaction.
                insertCommand.CommandText = """
INSERT OR REPLACE INTO app_sitecode_value (
    id,
    sitecode,
    field_name,
    field_value,
    is_enabled,
    created_at,
    updated_at
) VALUES (
    $id,
    $sitecode,
    $fieldName,
    $fieldValue,
    $isEnabled,
    $createdAt,
    $updatedAt
);
""";
                insertCommand.Parameters.AddWithValue("$id", row.Id);
                insertCommand.Parameters.AddWithValue("$sitecode", normalizedSitecode);
                insertCommand.Parameters.AddWithValue("$fieldName", row.FieldName);
                insertCommand.Parameters.AddWithValue("$fieldValue", row.FieldValue);
                insertCommand.Parameters.AddWithValue("$isEnabled", row.IsEnabled ? 1 : 0);
                insertCommand.Parameters.AddWithValue("$createdAt", row.CreatedAt);
                insertCommand.Parameters.AddWithValue("$updatedAt", row.UpdatedAt);
                insertCommand.ExecuteNonQuery();
            }

            transaction.Commit();
            return 0;
        });
    }

    public void ReplaceSitecodeFieldAliases(string sitecode, IEnumerable<LocalSitecodeFieldAliasEntry> fieldAliases)
    {
        var normalizedSitecode = (sitecode ?? string.Empty).Trim();
        var rows = fieldAliases.ToArray();

        _ = ExecuteWithRetry(() =>
        {
            var deletedRowCount = 0;
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            using (var deleteCommand = connection.CreateCommand())
            {
                deleteCommand.Transaction = transaction;
                // Same case-insensitive delete-then-insert pattern as ReplaceSitecodeValues,
                // applied to aliases. A null sequence throws before any work starts.
                deleteCommand.CommandText = """
DELETE FROM app_sitecode_field_alias
WHERE sitecode COLLATE NOCASE = $sitecode;
""";
                deleteCommand.Parameters.AddWithValue("$sitecode", normalizedSitecode);
                deletedRowCount = deleteCommand.ExecuteNonQuery();
            }

            foreach (var row in rows)
            {
                using var insertCommand = connection.CreateCommand();
                insertCommand.Transaction = transaction;
                insertCommand.CommandText = """
INSERT OR REPLACE INTO app_sitecode_field_alias (
    id,
    sitecode,
    field_name,
    field_value,
    alias_name,
    sort_order,
    is_enabled,
    created_at,
    updated_at
) VALUES (
    $id,
    $sitecode,
    $fieldName,
    $fieldValue,
    $aliasName,
    $sortOrder,
    $isEnabled,
    $createdAt,
    $updatedAt
);
""";
                insertCommand.Parameters.AddWithValue("$id", row.Id);
                insertCommand.Parameters.AddWithValue("$sitecode", normalizedSitecode);
                insertCommand.Parameters.AddWithValue("$fieldName", row.FieldName);
                insertCommand.Parameters.AddWithValue("$fieldValue", row.FieldValue);
                insertCommand.Parameters.AddWithValue("$aliasName", row.AliasName);
                insertCommand.Parameters.AddWithValue("$sortOrder", row.SortOrder);
                insertCommand.Parameters.AddWithValue("$isEnabled", row.IsEnabled ? 1 : 0);
                insertCommand.Parameters.AddWithValue("$createdAt", row.CreatedAt);
                insertCommand.Parameters.AddWithValue("$updatedAt", row.UpdatedAt);
                insertCommand.ExecuteNonQuery();
            }

            transaction.Commit();
            return 0;
        });
    }

    /// <summary>
    /// Removes both the alias and value catalogs of one site in one transaction. A blank site code
    /// is a no-op, so it can never match rows with an empty code.
    /// </summary>
    public void ClearSitecodeCatalog(string sitecode)
    {
        var normalizedSitecode = (sitecode ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedSitecode))
        {
            return;
        }

        var deletedRowCount = 0;
        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            // Aliases are deleted before values. Both deletes commit together, so no aliases are
            // left pointing at missing values.
            using (var aliasCommand = connection.CreateCommand())
            {
                aliasCommand.Transaction = transaction;
                aliasCommand.CommandText = """
DELETE FROM app_sitecode_field_alias
WHERE sitecode COLLATE NOCASE = $sitecode;
""";
                aliasCommand.Parameters.AddWithValue("$sitecode", normalizedSitecode);
                deletedRowCount += aliasCommand.ExecuteNonQuery();
            }

            using (var valueCommand = connection.CreateCommand())
            {
                valueCommand.Transaction = transaction;
                valueCommand.CommandText = """
DELETE FROM app_sitecode_value
WHERE sitecode COLLATE NOCASE = $sitecode;
""";
                valueCommand.Parameters.AddWithValue("$sitecode", normalizedSitecode);
                deletedRowCount += valueCommand.ExecuteNonQuery();
            }

            transaction.Commit();
            return 0;
        });

        if (deletedRowCount > 0)
        {
            VacuumDatabase();
        }
    }

    /// <summary>
    /// Rebuilds the database file to give back space freed by large deletes. It needs exclusive
    /// access, so it is retried like any other lock-prone operation.
    /// </summary>
    private void VacuumDatabase()
    {
        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "VACUUM;";
            command.ExecuteNonQuery();
            return 0;
        });
    }

    public IReadOnlyList<LocalSitecodeOptionEntry> ListSitecodeOptions(string sitecode, string fieldName)
    {
        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // Unlike the delete paths, the match here is exact and case-sensitive on sitecode and
            // field_name. Values without an enabled alias get an empty alias and sort order 0. A
            // value with several enabled aliases appears once per alias.
            command.CommandText = """
SELECT
    v.id,
    v.field_value,
    COALESCE(a.alias_name, '') AS alias_name,
    COALESCE(a.sort_order, 0) AS sort_order
FROM app_sitecode_value v
LEFT JOIN app_sitecode_field_alias a
    ON a.sitecode = v.sitecode
   AND a.field_name = v.field_name
   AND a.field_value = v.field_value
   AND a.is_enabled = 1
WHERE v.sitecode = $sitecode
  AND v.field_name = $fieldName
  AND v.is_enabled = 1
ORDER BY COALESCE(a.sort_order, 0) ASC, v.field_value ASC;
""";
            command.Parameters.AddWithValue("$sitecode", (sitecode ?? string.Empty).Trim());
            command.Parameters.AddWithValue("$fieldName", (fieldName ?? string.Empty).Trim());

            using var reader = command.ExecuteReader();
            var items = new List<LocalSitecodeOptionEntry>();
            while (reader.Read())
            {
                items.Add(new LocalSitecodeOptionEntry(
                    reader.GetInt32(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetInt32(3)));
            }

            return items;
        });
    }

    public IReadOnlyList<LocalHidDeviceRuleEntry> GetHidDeviceRules()
    {
        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT id, vid, pid, device_kind, reader_mode, display_name, is_enabled, created_at, updated_at
FROM app_hid_device_rule
ORDER BY device_kind ASC, reader_mode ASC, vid ASC, pid ASC, id ASC;
""";
            using var reader = command.ExecuteReader();
            var items = new List<LocalHidDeviceRuleEntry>();
            while (reader.Read())
            {
                items.Add(new LocalHidDeviceRuleEntry(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetInt32(6) == 1,
                    reader.GetString(7),
                    reader.GetString(8)));
            }

            return items;
        });
    }

    /// <summary>
    /// Replaces the whole rule table in one transaction. An empty or null list leaves the table
    /// empty.
    /// </summary>
    public void ReplaceHidDeviceRules(IReadOnlyList<LocalHidDeviceRuleEntry> rules)
    {
        var normalizedRules = rules ?? Array.Empty<LocalHidDeviceRuleEntry>();

        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            using (var deleteCommand = connection.CreateCommand())
            {
                deleteCommand.Transaction = transaction;
                deleteCommand.CommandText = """
DELETE FROM app_hid_device_rule;
""";
                deleteCommand.ExecuteNonQuery();
            }

            foreach (var rule in normalizedRules)
            {
                using var insertCommand = connection.CreateCommand();
                insertCommand.Transaction = transaction;
                insertCommand.CommandText = """
INSERT INTO app_hid_device_rule (
    id,
    vid,
    pid,
    device_kind,
    reader_mode,
    display_name,
    is_enabled,
    created_at,
    updated_at
) VALUES (
    $id,
    $vid,
    $pid,
    $deviceKind,
    $readerMode,
    $displayName,
    $isEnabled,
    $createdAt,
    $updatedAt
);
""";
                insertCommand.Parameters.AddWithValue("$id", rule.Id);
                // VID and PID are stored trimmed and uppercased, device_kind lowercased. For
                // example " 05ac " becomes "05AC".
                insertCommand.Parameters.AddWithValue("$vid", (rule.Vid ?? string.Empty).Trim().ToUpperInvariant());
                insertCommand.Parameters.AddWithValue("$pid", (rule.Pid ?? string.Empty).Trim().ToUpperInvariant());
                insertCommand.Parameters.AddWithValue("$deviceKind", (rule.DeviceKind ?? string.Empty).Trim().ToLowerInvariant());
                insertCommand.Parameters.AddWithValue("$readerMode", NormalizeHidReaderMode(rule.ReaderMode));
                insertCommand.Parameters.AddWithValue("$displayName", (rule.DisplayName ?? string.Empty).Trim());
                insertCommand.Parameters.AddWithValue("$isEnabled", rule.IsEnabled ? 1 : 0);
                // Caller-supplied timestamps are kept, so a round trip through Get and Replace
                // preserves them. Blank ones get the current time.
                insertCommand.Parameters.AddWithValue("$createdAt", string.IsNullOrWhiteSpace(rule.CreatedAt) ? KstTime.NowIsoString() : rule.CreatedAt);
                insertCommand.Parameters.AddWithValue("$updatedAt", string.IsNullOrWhiteSpace(rule.UpdatedAt) ? KstTime.NowIsoString() : rule.UpdatedAt);
                insertCommand.ExecuteNonQuery();
            }

            transaction.Commit();
            return 0;
        });
    }

    public IReadOnlyList<LocalHidDeviceExcludeRuleEntry> GetHidDeviceExcludeRules()
    {
        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
SELECT id, vid, pid, display_name, reason, is_enabled, created_at, updated_at
FROM app_hid_device_exclude_rule
ORDER BY is_enabled DESC, vid ASC, pid ASC, id ASC;
""";
            using var reader = command.ExecuteReader();
            var items = new List<LocalHidDeviceExcludeRuleEntry>();
            while (reader.Read())
            {
                items.Add(new LocalHidDeviceExcludeRuleEntry(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetInt32(5) == 1,
                    reader.GetString(6),
                    reader.GetString(7)));
            }

            return items;
        });
    }

    /// <summary>
    /// Same full-table replace as ReplaceHidDeviceRules, for the exclude list.
    /// </summary>
    public void ReplaceHidDeviceExcludeRules(IReadOnlyList<LocalHidDeviceExcludeRuleEntry> rules)
    {
        var normalizedRules = rules ?? Array.Empty<LocalHidDeviceExcludeRuleEntry>();

        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            using (var deleteCommand = connection.CreateCommand())
            {
                deleteCommand.Transaction = transaction;
                deleteCommand.CommandText = """
DELETE FROM app_hid_device_exclude_rule;
""";
                deleteCommand.ExecuteNonQuery();
            }

            foreach (var rule in normalizedRules)
            {
                using var insertCommand = connection.CreateCommand();
                insertCommand.Transaction = transaction;
                insertCommand.CommandText = """
INSERT INTO app_hid_device_exclude_rule (
    id,
    vid,
    pid,
    display_name,
    reason,
    is_enabled,
    created_at,
    updated_at
) VALUES (
    $id,
    $vid,
    $pid,
    $displayName,
    $reason,
    $isEnabled,
    $createdAt,
    $updatedAt
);
""";
                insertCommand.Parameters.AddWithValue("$id", rule.Id);
                insertCommand.Parameters.AddWithValue("$vid", (rule.Vid ?? string.Empty).Trim().ToUpperInvariant());
                insertCommand.Parameters.AddWithValue("$pid", (rule.Pid ?? string.Empty).Trim().ToUpperInvariant());
                insertCommand.Parameters.AddWithValue("$displayName", (rule.DisplayName ?? string.Empty).Trim());
                insertCommand.Parameters.AddWithValue("$reason", (rule.Reason ?? string.Empty).Trim());
                insertCommand.Parameters.AddWithValue("$isEnabled", rule.IsEnabled ? 1 : 0);
                insertCommand.Parameters.AddWithValue("$createdAt", string.IsNullOrWhiteSpace(rule.CreatedAt) ? KstTime.NowIsoString() : rule.CreatedAt);
                insertCommand.Parameters.AddWithValue("$updatedAt", string.IsNullOrWhiteSpace(rule.UpdatedAt) ? KstTime.NowIsoString() : rule.UpdatedAt);
                insertCommand.ExecuteNonQuery();
            }

            transaction.Commit();
            return 0;
        });
    }

    /// <summary>
    /// Reads the first PRINTER_LABEL_ZPL feature row for the app, by sort_order and then id. With
    /// no row, Default is returned and no parameters or routes are read.
    /// </summary>
    public LocalLabelPrinterFeatureSettings GetLabelPrinterSettings(string appUuid)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var featureCommand = connection.CreateCommand();
            featureCommand.CommandText = """
SELECT id, is_enabled
FROM app_feature
WHERE app_uuid = $appUuid
  AND feature_code = 'PRINTER_LABEL_ZPL'
ORDER BY sort_order ASC, id ASC
LIMIT 1;
""";
            featureCommand.Parameters.AddWithValue("$appUuid", normalizedAppUuid);
            // featureReader stays open while the parameter and route queries run on the same
            // connection. SQLite allows several active statements per connection.
            using var featureReader = featureCommand.ExecuteReader();
            if (!featureReader.Read())
            {
                return LocalLabelPrinterFeatureSettings.Default;
            }

            var featureId = featureReader.GetInt64(0);
            var isEnabled = featureReader.GetInt32(1) == 1;
            var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            using (var paramCommand = connection.CreateCommand())
            {
                paramCommand.CommandText = """
SELECT param_key, COALESCE(param_value, '')
FROM app_feature_param
WHERE feature_id = $featureId
ORDER BY id ASC;
""";
                paramCommand.Parameters.AddWithValue("$featureId", featureId);
                using var paramReader = paramCommand.ExecuteReader();
                while (paramReader.Read())
                {
                    // Keys are compared case-insensitively. Rows are read in id order, so if a key
                    // appears twice, the later row wins.
                    dictionary[paramReader.GetString(0)] = paramReader.GetString(1);
                }
            }

            var routes = new List<LocalLabelPrinterRouteEntry>();
            using (var routeCommand = connection.CreateCommand())
            {
                routeCommand.CommandText = """
SELECT id, route_key, route_name, template_code, result_mode, pipe_name, js_function, local_db_key, is_enabled, sort_order
FROM app_feature_label_route
WHERE feature_id = $featureId
ORDER BY sort_order ASC, id ASC;
""";
                routeCommand.Parameters.AddWithValue("$featureId", featureId);
                using var routeReader = routeCommand.ExecuteReader();
                while (routeReader.Read())
                {
                    routes.Add(new LocalLabelPrinterRouteEntry(
                        routeReader.GetInt64(0),
                        routeReader.GetString(1),
                        routeReader.GetString(2),
                        routeReader.GetString(3),
                        routeReader.GetString(4),
                        routeReader.GetString(5),
                        routeReader.GetString(6),
                        routeReader.GetString(7),
                        routeReader.GetInt32(8) == 1,
                        routeReader.GetInt32(9)));
                }
            }

            // Missing parameters fall back to connection_type "usb", transport_mode "none" and
            // empty ip/url.
            return new LocalLabelPrinterFeatureSettings(
                isEnabled,
                GetDictionaryValue(dictionary, "connection_type", "usb"),
                GetDictionaryValue(dictionary, "ip", string.Empty),
                GetDictionaryValue(dictionary, "transport_mode", "none"),
                GetDictionaryValue(dictionary, "transport_url", string.Empty),
                routes);
        });
    }

    public void SaveLabelPrinterSettings(string appUuid, LocalLabelPrinterFeatureSettings settings)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        var normalizedSettings = settings ?? LocalLabelPrinterFeatureSettings.Default;

        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            // Reuses the first existing printer feature row, or creates one, with sort order 30.
            // Parameters are upserted and routes fully replaced, all in one transaction.
            var featureId = EnsureFeatureRecord(
                connection,
                transaction,
                normalizedAppUuid,
                "PRINTER_LABEL_ZPL",
                "출하 라벨 프린터",
                30,
                normalizedSettings.IsEnabled);

            UpsertFeatureParamValue(connection, transaction, featureId, "connection_type", normalizedSettings.ConnectionType, "string");
            UpsertFeatureParamValue(connection, transaction, featureId, "ip", normalizedSettings.IpAddress, "string");
            UpsertFeatureParamValue(connection, transaction, featureId, "transport_mode", normalizedSettings.TransportMode, "string");
            UpsertFeatureParamValue(connection, transaction, featureId, "transport_url", normalizedSettings.TransportUrl, "string");
            ReplaceLabelPrinterRoutes(connection, transaction, featureId, normalizedSettings.Routes);

            transaction.Commit();
            return 0;
        });
    }

    public IReadOnlyList<LocalTcpClientEntry> GetTcpClientSettings(string appUuid)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        // Each TCP_CLIENT_TEXT feature row is one client. Its settings live as key/value rows in
        // app_feature_param.
        return ExecuteWithRetry<IReadOnlyList<LocalTcpClientEntry>>(() =>
        {
            using var connection = OpenConnection();
            using var featureCommand = connection.CreateCommand();
            featureCommand.CommandText = """
SELECT id, is_enabled, sort_order
FROM app_feature
WHERE app_uuid = $appUuid
  AND feature_code = 'TCP_CLIENT_TEXT'
ORDER BY sort_order ASC, id ASC;
""";
            featureCommand.Parameters.AddWithValue("$appUuid", normalizedAppUuid);
            using var featureReader = featureCommand.ExecuteReader();
            var items = new List<LocalTcpClientEntry>();
            while (featureReader.Read())
            {
                var featureId = featureReader.GetInt64(0);
                var isEnabled = featureReader.GetInt32(1) == 1;
                var sortOrder = featureReader.GetInt32(2);
                var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                using (var paramCommand = connection.CreateCommand())
                {
                    paramCommand.CommandText = """
SELECT param_key, COALESCE(param_value, '')
FROM app_feature_param
WHERE feature_id = $featureId
ORDER BY id ASC;
""";
                    paramCommand.Parameters.AddWithValue("$featureId", featureId);
                    using var paramReader = paramCommand.ExecuteReader();
                    while (paramReader.Read())
                    {
                        dictionary[paramReader.GetString(0)] = paramReader.GetString(1);
                    }
                }

                items.Add(new LocalTcpClientEntry(
                    featureId,
                    GetDictionaryValue(dictionary, "client_key", $"TCP_{items.Count + 1:00}"),
                    GetDictionaryValue(dictionary, "display_name", GetDictionaryValue(dictionary, "appcall_label", string.Empty)),
                    GetDictionaryValue(dictionary, "mes_uuid", string.Empty),
                    GetDictionaryValue(dictionary, "ip", string.Empty),
                    NormalizeTcpClientPortText(GetDictionaryValue(dictionary, "port", "0")),
                    Array.Empty<LocalTcpClientTagEntry>(),
                    IsTruthyValue(GetDictionaryValue(dictionary, "service_auto_start", string.Empty)),
                    isEnabled,
                    Math.Max(sortOrder, items.Count + 1)));
            }

            return items;
        });
    }

    public void SaveTcpClientSettings(string appUuid, IReadOnlyList<LocalTcpClientEntry> settings)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        var normalizedSettings = settings ?? Array.Empty<LocalTcpClientEntry>();

        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            // Saving replaces all TCP client features of the app: old feature rows and their
            // params and routes are deleted, then one new feature row per entry is created.
            // Feature ids therefore change on every save.
            DeleteFeatureRecordsByCode(connection, transaction, normalizedAppUuid, "TCP_CLIENT_TEXT");

            foreach (var entry in normalizedSettings)
            {
                var featureId = CreateFeatureRecord(
                    connection,
                    transaction,
                    normalizedAppUuid,
                    "TCP_CLIENT_TEXT",
                    "TCP Client",
                    Math.Max(entry.SortOrder, 1),
                    entry.IsEnabled);

                UpsertFeatureParamValue(connection, transaction, featureId, "client_key", entry.ClientKey, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "display_name", entry.AppCallLabel, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "mes_uuid", entry.MesUuid, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "ip", entry.IpAddress, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "port", NormalizeTcpClientPortText(entry.Port), "int");
                // A false auto-start flag is stored as NULL. It reads back through COALESCE as ''
                // and so as false.
                UpsertFeatureParamValue(connection, transaction, featureId, "service_auto_start", entry.ServiceAutoStart ? "1" : null, "bool");
            }

            transaction.Commit();
            return 0;
        });
    }

    public IReadOnlyList<LocalWebSocketClientEntry> GetWebSocketSettings(string appUuid)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        return ExecuteWithRetry<IReadOnlyList<LocalWebSocketClientEntry>>(() =>
        {
            using var connection = OpenConnection();
            using var featureCommand = connection.CreateCommand();
            featureCommand.CommandText = """
SELECT id, is_enabled, sort_order
FROM app_feature
WHERE app_uuid = $appUuid
  AND feature_code = 'WEBSOCKET_CLIENT'
ORDER BY sort_order ASC, id ASC;
""";
            featureCommand.Parameters.AddWithValue("$appUuid", normalizedAppUuid);
            using var featureReader = featureCommand.ExecuteReader();
            var items = new List<LocalWebSocketClientEntry>();
            while (featureReader.Read())
            {
                var featureId = featureReader.GetInt64(0);
                var isEnabled = featureReader.GetInt32(1) == 1;
                var sortOrder = featureReader.GetInt32(2);
                var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                using (var paramCommand = connection.CreateCommand())
                {
                    paramCommand.CommandText = """
SELECT param_key, COALESCE(param_value, '')
FROM app_feature_param
WHERE feature_id = $featureId
ORDER BY id ASC;
""";
                    paramCommand.Parameters.AddWithValue("$featureId", featureId);
                    using var paramReader = paramCommand.ExecuteReader();
                    while (paramReader.Read())
                    {
                        dictionary[paramReader.GetString(0)] = paramReader.GetString(1);
                    }
                }

                items.Add(new LocalWebSocketClientEntry(
                    featureId,
                    GetDictionaryValue(dictionary, "client_key", $"WS_{items.Count + 1:00}"),
                    GetDictionaryValue(dictionary, "owner_app", "dalrara"),
                    GetDictionaryValue(dictionary, "mes_uuid", string.Empty),
                    GetDictionaryValue(dictionary, "websocket_url", string.Empty),
                    IsTruthyValue(GetDictionaryValue(dictionary, "service_auto_start", string.Empty)),
                    isEnabled,
                    Math.Max(sortOrder, items.Count + 1)));
            }

            return items;
        });
    }

    public void SaveWebSocketSettings(string appUuid, IReadOnlyList<LocalWebSocketClientEntry> settings)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        var normalizedSettings = settings ?? Array.Empty<LocalWebSocketClientEntry>();

        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            // Same delete-and-recreate pattern as SaveTcpClientSettings.
            DeleteFeatureRecordsByCode(connection, transaction, normalizedAppUuid, "WEBSOCKET_CLIENT");

            foreach (var entry in normalizedSettings)
            {
                var featureId = CreateFeatureRecord(
                    connection,
                    transaction,
                    normalizedAppUuid,
                    "WEBSOCKET_CLIENT",
                    "WebSocket Client",
                    Math.Max(entry.SortOrder, 1),
                    entry.IsEnabled);

                UpsertFeatureParamValue(connection, transaction, featureId, "client_key", entry.ClientKey, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "owner_app", entry.OwnerApp, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "mes_uuid", entry.MesUuid, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "websocket_url", entry.WebSocketUrl, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "service_auto_start", entry.ServiceAutoStart ? "1" : null, "bool");
            }

            transaction.Commit();
            return 0;
        });
    }

    public IReadOnlyList<LocalSerialFeatureEntry> GetSerialSettings(string appUuid)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        return ExecuteWithRetry<IReadOnlyList<LocalSerialFeatureEntry>>(() =>
        {
            using var connection = OpenConnection();
            using var featureCommand = connection.CreateCommand();
            featureCommand.CommandText = """
SELECT id, is_enabled, sort_order
FROM app_feature
WHERE app_uuid = $appUuid
  AND feature_code = 'SERIAL_BARCODE_READER'
ORDER BY sort_order ASC, id ASC;
""";
            featureCommand.Parameters.AddWithValue("$appUuid", normalizedAppUuid);
            using var featureReader = featureCommand.ExecuteReader();
            var items = new List<LocalSerialFeatureEntry>();
            while (featureReader.Read())
            {
                var featureId = featureReader.GetInt64(0);
                var isEnabled = featureReader.GetInt32(1) == 1;
                var sortOrder = featureReader.GetInt32(2);
                var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                using (var paramCommand = connection.CreateCommand())
                {
                    paramCommand.CommandText = """
SELECT param_key, COALESCE(param_value, '')
FROM app_feature_param
WHERE feature_id = $featureId
ORDER BY id ASC;
""";
                    paramCommand.Parameters.AddWithValue("$featureId", featureId);
                    using var paramReader = paramCommand.ExecuteReader();
                    while (paramReader.Read())
                    {
                        dictionary[paramReader.GetString(0)] = paramReader.GetString(1);
                    }
                }

                items.Add(new LocalSerialFeatureEntry(
                    featureId,
                    GetDictionaryValue(dictionary, "client_key", $"SERIAL_{items.Count + 1:00}"),
                    GetDictionaryValue(dictionary, "display_name", GetDictionaryValue(dictionary, "appcall_label", string.Empty)),
                    GetDictionaryValue(dictionary, "mes_uuid", string.Empty),
                    GetDictionaryValue(dictionary, "serial_interface", "default"),
                    GetDictionaryValue(dictionary, "comport", string.Empty),
                    GetDictionaryValue(dictionary, "baudrate", "9600"),
                    GetDictionaryValue(dictionary, "databits", "8"),
                    GetDictionaryValue(dictionary, "stopbits", "1"),
                    GetDictionaryValue(dictionary, "parity", "none"),
                    GetDictionaryValue(dictionary, "readtime", "1000"),
                    GetDictionaryValue(dictionary, "writetime", "1000"),
                    IsTruthyValue(GetDictionaryValue(dictionary, "service_auto_start", string.Empty)),
                    isEnabled,
                    Math.Max(sortOrder, items.Count + 1)));
            }

            return items;
        });
    }

    public void SaveSerialSettings(string appUuid, IReadOnlyList<LocalSerialFeatureEntry> settings)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        var normalizedSettings = settings ?? Array.Empty<LocalSerialFeatureEntry>();

        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            // Same delete-and-recreate pattern. Serial values are stored as given, with no
            // normalization.
            DeleteFeatureRecordsByCode(connection, transaction, normalizedAppUuid, "SERIAL_BARCODE_READER");

            foreach (var entry in normalizedSettings)
            {
                var featureId = CreateFeatureRecord(
                    connection,
                    transaction,
                    normalizedAppUuid,
                    "SERIAL_BARCODE_READER",
                    "시리얼 통신",
                    Math.Max(entry.SortOrder, 1),
                    entry.IsEnabled);

                UpsertFeatureParamValue(connection, transaction, featureId, "client_key", entry.ClientKey, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "display_name", entry.AppCallLabel, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "mes_uuid", entry.MesUuid, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "serial_interface", entry.SerialInterface, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "comport", entry.ComPort, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "baudrate", entry.Baudrate, "int");
                UpsertFeatureParamValue(connection, transaction, featureId, "databits", entry.DataBits, "int");
                UpsertFeatureParamValue(connection, transaction, featureId, "stopbits", entry.StopBits, "int");
                UpsertFeatureParamValue(connection, transaction, featureId, "parity", entry.Parity, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "readtime", entry.ReadTimeout, "int");
                UpsertFeatureParamValue(connection, transaction, featureId, "writetime", entry.WriteTimeout, "int");
                UpsertFeatureParamValue(connection, transaction, featureId, "service_auto_start", entry.ServiceAutoStart ? "1" : null, "bool");
            }

            transaction.Commit();
            return 0;
        });
    }

    public IReadOnlyList<LocalModbusClientEntry> GetModbusClientSettings(string appUuid)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        return ExecuteWithRetry<IReadOnlyList<LocalModbusClientEntry>>(() =>
        {
            using var connection = OpenConnection();
            using var featureCommand = connection.CreateCommand();
            featureCommand.CommandText = """
SELECT id, is_enabled, sort_order
FROM app_feature
WHERE app_uuid = $appUuid
  AND feature_code = 'MODBUS_TCP_MASTER'
ORDER BY sort_order ASC, id ASC;
""";
            featureCommand.Parameters.AddWithValue("$appUuid", normalizedAppUuid);
            using var featureReader = featureCommand.ExecuteReader();
            var items = new List<LocalModbusClientEntry>();
            while (featureReader.Read())
            {
                var featureId = featureReader.GetInt64(0);
                var isEnabled = featureReader.GetInt32(1) == 1;
                var sortOrder = featureReader.GetInt32(2);
                var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                using (var paramCommand = connection.CreateCommand())
                {
                    paramCommand.CommandText = """
SELECT param_key, COALESCE(param_value, '')
FROM app_feature_param
WHERE feature_id = $featureId
ORDER BY id ASC;
""";
                    paramCommand.Parameters.AddWithValue("$featureId", featureId);
                    using var paramReader = paramCommand.ExecuteReader();
                    while (paramReader.Read())
                    {
                        dictionary[paramReader.GetString(0)] = paramReader.GetString(1);
                    }
                }

                var addressList = GetDictionaryValue(dictionary, "address_list", string.Empty);
                // Structured tags in modbus_tags take precedence. Only when none parse are tags
                // built from address_list, each read with function code 3 as a word.
                var tags = ParseTcpClientTags(GetDictionaryValue(dictionary, "modbus_tags", string.Empty));
                if (tags.Count == 0)
                {
                    // Example: "40001, 40002 40001" yields tags for 40001 and 40002.
                    tags = ParseModbusAddressList(addressList)
                        .Select(address => new LocalTcpClientTagEntry(string.Empty, address, "3", "word"))
                        .ToArray();
                }

                items.Add(new LocalModbusClientEntry(
                    featureId,
                    GetDictionaryValue(dictionary, "client_key", $"MODBUS_{items.Count + 1:00}"),
                    GetDictionaryValue(dictionary, "display_name", GetDictionaryValue(dictionary, "appcall_label", string.Empty)),
                    GetDictionaryValue(dictionary, "mes_uuid", string.Empty),
                    GetDictionaryValue(dictionary, "ip", string.Empty),
                    NormalizeTcpClientPortText(GetDictionaryValue(dictionary, "port", "0")),
                    NormalizeModbusSlaveIdText(GetDictionaryValue(dictionary, "slave_id", "1")),
                    addressList,
                    tags,
                    IsTruthyValue(GetDictionaryValue(dictionary, "service_auto_start", string.Empty)),
                    isEnabled,
                    Math.Max(sortOrder, items.Count + 1)));
            }

            return items;
        });
    }

    public void SaveModbusClientSettings(string appUuid, IReadOnlyList<LocalModbusClientEntry> settings)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        var normalizedSettings = settings ?? Array.Empty<LocalModbusClientEntry>();

        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            DeleteFeatureRecordsByCode(connection, transaction, normalizedAppUuid, "MODBUS_TCP_MASTER");

            foreach (var entry in normalizedSettings)
            {
                var featureId = CreateFeatureRecord(
                    connection,
                    transaction,
                    normalizedAppUuid,
                    "MODBUS_TCP_MASTER",
                    "Modbus TCP Client",
                    Math.Max(entry.SortOrder, 1),
                    entry.IsEnabled);

                UpsertFeatureParamValue(connection, transaction, featureId, "client_key", entry.ClientKey, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "display_name", entry.AppCallLabel, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "mes_uuid", entry.MesUuid, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "ip", entry.IpAddress, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "port", NormalizeTcpClientPortText(entry.Port), "int");
                UpsertFeatureParamValue(connection, transaction, featureId, "slave_id", NormalizeModbusSlaveIdText(entry.SlaveId), "int");
                UpsertFeatureParamValue(connection, transaction, featureId, "address_list", entry.AddressList, "string");
                // An empty tag list serializes to null, so the param row holds NULL and reads back
                // as no tags.
                UpsertFeatureParamValue(connection, transaction, featureId, "modbus_tags", SerializeTcpClientTags(entry.Tags), "json");
                UpsertFeatureParamValue(connection, transaction, featureId, "service_auto_start", entry.ServiceAutoStart ? "1" : null, "bool");
            }

            transaction.Commit();
            return 0;
        });
    }

    public IReadOnlyList<LocalAppCallRouteEntry> GetAppCallRoutes(string appUuid)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        // Route sort order is renumbered 1..n from the query order, not read from the stored
        // value.
        return ExecuteWithRetry<IReadOnlyList<LocalAppCallRouteEntry>>(() =>
        {
            using var connection = OpenConnection();
            using var featureCommand = connection.CreateCommand();
            featureCommand.CommandText = """
SELECT id, is_enabled
FROM app_feature
WHERE app_uuid = $appUuid
  AND feature_code = 'APP_CALL_ROUTE'
ORDER BY sort_order ASC, id ASC;
""";
            featureCommand.Parameters.AddWithValue("$appUuid", normalizedAppUuid);
            using var featureReader = featureCommand.ExecuteReader();
            var featureRows = new List<(long Id, bool IsEnabled)>();
            while (featureReader.Read())
            {
                // is_enabled is read as a 64-bit value and any nonzero value counts as enabled,
                // unlike the other readers, which need exactly 1.
                featureRows.Add((featureReader.GetInt64(0), featureReader.GetInt64(1) != 0));
            }

            var items = new List<LocalAppCallRouteEntry>();
            var sortOrder = 1;
            foreach (var row in featureRows)
            {
                var dictionary = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using (var paramCommand = connection.CreateCommand())
                {
                    paramCommand.CommandText = """
SELECT param_key, COALESCE(param_value, '')
FROM app_feature_param
WHERE feature_id = $featureId
ORDER BY id ASC;
""";
                    paramCommand.Parameters.AddWithValue("$featureId", row.Id);
                    using var paramReader = paramCommand.ExecuteReader();
                    while (paramReader.Read())
                    {
                        dictionary[paramReader.GetString(0)] = paramReader.GetString(1);
                    }
                }

                items.Add(new LocalAppCallRouteEntry(
                    row.Id,
                    GetDictionaryValue(dictionary, "route_key", GetDictionaryValue(dictionary, "route_label", string.Empty)),
                    GetDictionaryValue(dictionary, "target_transport", string.Empty),
                    GetDictionaryValue(dictionary, "target_client_key", string.Empty),
                    row.IsEnabled,
                    sortOrder++));
            }

            return items;
        });
    }

    public void SaveAppCallRoutes(string appUuid, IReadOnlyList<LocalAppCallRouteEntry> routes)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        var normalizedRoutes = routes ?? Array.Empty<LocalAppCallRouteEntry>();

        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            DeleteFeatureRecordsByCode(connection, transaction, normalizedAppUuid, "APP_CALL_ROUTE");

            // Routes with a blank label are dropped on save, so they disappear on the next read.
            foreach (var route in normalizedRoutes.Where(route => !string.IsNullOrWhiteSpace(route.RouteLabel)))
            {
                var featureId = CreateFeatureRecord(
                    connection,
                    transaction,
                    normalizedAppUuid,
                    "APP_CALL_ROUTE",
                    "앱 라우트 설정",
                    Math.Max(route.SortOrder, 1),
                    route.IsEnabled);

                UpsertFeatureParamValue(connection, transaction, featureId, "route_key", route.RouteLabel, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "target_transport", route.TargetTransport, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "target_client_key", route.TargetClientKey, "string");
            }

            transaction.Commit();
            return 0;
        });
    }

    private static void EnsureProviderInitialized()
    {
        // The SQLitePCL provider is process-wide static state. The lock plus flag make sure it is
        // set up exactly once, even when several stores are constructed concurrently.
        lock (ProviderSync)
        {
            if (providerInitialized)
            {
                return;
            }

            // Binds the raw SQLite API to the "e_sqlite3" native library through
            // SharedNativeLibraryAdapter. This must happen before the first SqliteConnection is
            // opened.
            SQLitePCL.SQLite3Provider_dynamic_cdecl.Setup(
                "e_sqlite3",
                new SharedNativeLibraryAdapter("e_sqlite3"));
            raw.SetProvider(new SQLitePCL.SQLite3Provider_dynamic_cdecl());
            providerInitialized = true;
        }
    }

    private void Initialize()
    {
        _ = ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // WAL lets readers run while one writer commits, which reduces busy errors between
            // processes sharing local.db. journal_mode is stored in the database file, but running
            // it again here is harmless.
            command.CommandText = """
PRAGMA journal_mode = WAL;
PRAGMA synchronous = NORMAL;
""";
            command.ExecuteNonQuery();

            using var createCommand = connection.CreateCommand();
            createCommand.CommandText = """
CREATE TABLE IF NOT EXISTS app_instance (
    config_key TEXT PRIMARY KEY,
    config_value TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS app_config (
    app_id TEXT NOT NULL,
    config_key TEXT NOT NULL,
    config_value TEXT NOT NULL,
    updated_at TEXT NOT NULL,
    PRIMARY KEY(app_id, config_key)
);

CREATE TABLE IF NOT EXISTS app_client_log (
    log_id INTEGER PRIMARY KEY AUTOINCREMENT,
    from_app_id TEXT NOT NULL,
    to_app_id TEXT NOT NULL,
    message_type TEXT NOT NULL,
    message_id TEXT NOT NULL,
    payload_json TEXT NOT NULL,
    created_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS app_sitecode_value (
    id INTEGER PRIMARY KEY,
    sitecode TEXT NOT NULL,
    field_name TEXT NOT NULL,
    field_value TEXT NOT NULL,
    is_enabled INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS app_sitecode_field_alias (
    id INTEGER PRIMARY KEY,
    sitecode TEXT NOT NULL,
    field_name TEXT NOT NULL,
    field_value TEXT NOT NULL,
    alias_name TEXT NOT NULL,
    sort_order INTEGER NOT NULL DEFAULT 0,
    is_enabled INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS app_hid_device_rule (
    id INTEGER PRIMARY KEY,
    vid TEXT NOT NULL,
    pid TEXT NOT NULL,
    device_kind TEXT NOT NULL,
    reader_mode TEXT NOT NULL DEFAULT 'rawinput',
    display_name TEXT NOT NULL DEFAULT '',
    is_enabled INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS app_hid_device_exclude_rule (
    id INTEGER PRIMARY KEY,
    vid TEXT NOT NULL,
    pid TEXT NOT NULL,
    display_name TEXT NOT NULL DEFAULT '',
    reason TEXT NOT NULL DEFAULT '',
    is_enabled INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS app_mes_mapping (
    id INTEGER PRIMARY KEY,
    sitecode TEXT NOT NULL,
    client_uuid TEXT NOT NULL,
    mes_uuid TEXT NOT NULL,
    factorycode TEXT NOT NULL DEFAULT '',
    locationidx INTEGER NOT NULL DEFAULT 0,
    lineidx INTEGER NOT NULL DEFAULT 0,
    processidx INTEGER NOT NULL DEFAULT 0,
    facilityidx INTEGER NOT NULL DEFAULT 0,
    is_primary INTEGER NOT NULL DEFAULT 0,
    is_enabled INTEGER NOT NULL DEFAULT 1,
    sort_order INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE UNIQUE INDEX IF NOT EXISTS ux_app_mes_mapping_mes_uuid
    ON app_mes_mapping(mes_uuid);

CREATE UNIQUE INDEX IF NOT EXISTS ux_app_mes_mapping_client_facility
    ON app_mes_mapping(client_uuid, factorycode, locationidx, lineidx, processidx, facilityidx);

CREATE INDEX IF NOT EXISTS ix_app_mes_mapping_client_uuid
    ON app_mes_mapping(client_uuid);

CREATE TABLE IF NOT EXISTS app_feature (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    app_uuid TEXT NOT NULL,
    feature_code TEXT NOT NULL,
    feature_name TEXT NULL,
    sort_order INTEGER NOT NULL DEFAULT 0,
    is_enabled INTEGER NOT NULL DEFAULT 1,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS app_feature_param (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    feature_id INTEGER NOT NULL,
    param_key TEXT NOT NULL,
    param_value TEXT NULL,
    value_type TEXT NOT NULL DEFAULT 'string',
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);

CREATE TABLE IF NOT EXISTS app_feature_label_route (
    id INTEGER PRIMARY KEY AUTOINCREMENT,
    feature_id INTEGER NOT NULL,
    route_key TEXT NOT NULL,
    route_name TEXT NOT NULL,
    template_code TEXT NOT NULL,
    result_mode TEXT NOT NULL DEFAULT 'applog_only',
    pipe_name TEXT NOT NULL DEFAULT '',
    js_function TEXT NOT NULL DEFAULT '',
    local_db_key TEXT NOT NULL DEFAULT '',
    is_enabled INTEGER NOT NULL DEFAULT 1,
    sort_order INTEGER NOT NULL DEFAULT 0,
    created_at TEXT NOT NULL,
    updated_at TEXT NOT NULL
);
""";
            createCommand.ExecuteNonQuery();
            // Databases whose app_hid_device_rule table lacks reader_mode get the column added
            // with the same default the CREATE statement uses. CREATE TABLE IF NOT EXISTS never
            // alters an existing table.
            EnsureColumnExists(connection, "app_hid_device_rule", "reader_mode", "TEXT NOT NULL DEFAULT 'rawinput'");

            using var migrateCommand = connection.CreateCommand();
            // Fills blank or NULL reader_mode values with 'rawinput', so reads always see one of
            // the two values that NormalizeHidReaderMode produces.
            migrateCommand.CommandText = """
UPDATE app_hid_device_rule
SET reader_mode = 'rawinput'
WHERE reader_mode IS NULL
   OR TRIM(reader_mode) = '';
""";
            migrateCommand.ExecuteNonQuery();
            return 0;
        });
    }

    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        // busy_timeout is per connection, so it is set again on every open. 10 seconds gives 10000
        // ms. The caller owns and must dispose the returned connection.
        command.CommandText = $"PRAGMA busy_timeout = {BusyTimeoutSeconds * 1000};";
        command.ExecuteNonQuery();

        return connection;
    }

    /// <summary>
    /// Runs one database operation and retries it only when SQLite reports the database as busy or
    /// locked. The operation must open its own connection and transaction inside the delegate. That
    /// way each retry starts from a fresh connection, and any transaction left uncommitted by a
    /// failed attempt is rolled back when it is disposed. Any other error, such as a constraint
    /// violation, propagates at once.
    /// </summary>
    private static T ExecuteWithRetry<T>(Func<T> operation)
    {
        for (var attempt = 0; attempt <= LockRetryCount; attempt++)
        {
            try
            {
                return operation();
            }
            catch (SqliteException ex) when (IsRetryableLock(ex) && attempt < LockRetryCount)
            {
                // Backoff grows linearly: 200, 400, 600, 800 and 1000 ms across the five retries,
                // about 3 seconds in all. This comes on top of the 10-second busy_timeout each
                // attempt already waits inside SQLite.
                Thread.Sleep(LockRetryDelayMilliseconds * (attempt + 1));
            }
        }

        return operation();
    }

    private static bool IsRetryableLock(SqliteException ex)
    {
        // SQLite primary result codes 5 (SQLITE_BUSY) and 6 (SQLITE_LOCKED) are the only ones
        // treated as transient.
        return ex.SqliteErrorCode is 5 or 6;
    }

    private static string GetDictionaryValue(
        IReadOnlyDictionary<string, string> values,
        string key,
        string fallbackValue)
    {
        // Returns the stored value even when it is empty. The fallback is used only when the key
        // is absent.
        return values.TryGetValue(key, out var value) ? value : fallbackValue;
    }

    private static bool IsTruthyValue(string value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        // Case-insensitive, with surrounding spaces ignored. Anything else, including empty and
        // "2", is false.
        return normalized is "1" or "true" or "yes" or "on" or "y";
    }

    private static string NormalizeTcpClientPortText(string? port)
    {
        // Non-numeric or negative text becomes "0". " 8080 " becomes "8080". There is no upper
        // bound.
        return int.TryParse((port ?? string.Empty).Trim(), out var numeric)
            && numeric >= 0
            ? numeric.ToString()
            : "0";
    }

    private static string NormalizeModbusSlaveIdText(string? slaveId)
    {
        // Accepts 0..255. Anything else, including "256" or blank, becomes "1".
        return int.TryParse((slaveId ?? string.Empty).Trim(), out var numeric)
            && numeric >= 0
            && numeric <= 255
            ? numeric.ToString()
            : "1";
    }

    /// <summary>
    /// Malformed JSON, a non-array root or non-object items give no tags rather than an error, so
    /// one bad stored value cannot break loading the client list.
    /// </summary>
    private static IReadOnlyList<LocalTcpClientTagEntry> ParseTcpClientTags(string json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<LocalTcpClientTagEntry>();
        }

        try
        {
            using var document = JsonDocument.Parse(json);
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                return Array.Empty<LocalTcpClientTagEntry>();
            }

            var tags = new List<LocalTcpClientTagEntry>();
            foreach (var item in document.RootElement.EnumerateArray())
            {
                if (item.ValueKind != System.Text.Json.JsonValueKind.Object)
                {
                    continue;
                }

                var tagName = ReadJsonString(item, "tag_name", "TagName", "tag", "Tag");
                var address = ReadJsonString(item, "address", "Address");
                var functionCode = NormalizeModbusFunctionCodeText(ReadJsonString(item, "function_code", "FunctionCode"));
                var dataType = NormalizeModbusDataTypeText(ReadJsonString(item, "data_type", "DataType"));
                // Items with neither a tag name nor an address are skipped. An item with only one
                // of them is kept.
                if (tagName.Length == 0 && address.Length == 0)
                {
                    continue;
                }

                tags.Add(new LocalTcpClientTagEntry(tagName, address, functionCode, dataType));
            }

            return tags;
        }
        catch
        {
            return Array.Empty<LocalTcpClientTagEntry>();
        }
    }

    private static IReadOnlyList<string> ParseModbusAddressList(string addressList)
    {
        // Splits on commas and whitespace and keeps only non-negative integers. The first
        // occurrence of each token is kept in order.
        return (addressList ?? string.Empty)
            .Split(new[] { ',', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(token => token.Trim())
            .Where(token => int.TryParse(token, out var numeric) && numeric >= 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    private static string ReadJsonString(JsonElement item, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (item.TryGetProperty(propertyName, out var value))
            {
                // ToString renders JSON numbers too, so an address stored as 40001 reads the same
                // as "40001". The first property name that is present wins, even if its value is
                // empty.
                return (value.ToString() ?? string.Empty).Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Field names are snake_case to match the first names ParseTcpClientTags looks for, so saved
    /// tags read back.
    /// </summary>
    private static string? SerializeTcpClientTags(IReadOnlyList<LocalTcpClientTagEntry> tags)
    {
        var normalized = (tags ?? Array.Empty<LocalTcpClientTagEntry>())
            .Select(tag => new LocalTcpClientTagEntry(
                (tag.TagName ?? string.Empty).Trim(),
                (tag.Address ?? string.Empty).Trim(),
                NormalizeModbusFunctionCodeText(tag.FunctionCode),
                NormalizeModbusDataTypeText(tag.DataType)))
            .Where(tag => tag.TagName.Length > 0 || tag.Address.Length > 0)
            .Select(tag => new
            {
                tag_name = tag.TagName,
                function_code = tag.FunctionCode,
                address = tag.Address,
                data_type = tag.DataType
            })
            .ToArray();

        return normalized.Length == 0 ? null : JsonSerializer.Serialize(normalized);
    }

    private static string NormalizeModbusFunctionCodeText(string? functionCode)
    {
        return int.TryParse((functionCode ?? string.Empty).Trim(), out var numeric)
            && numeric is >= 1 and <= 4
            ? numeric.ToString()
            : "3";
    }

    private static string NormalizeModbusDataTypeText(string? dataType)
    {
        var normalized = (dataType ?? string.Empty).Trim().ToLowerInvariant();
        return normalized switch
        {
            "decimal" or "hex" or "word" or "long" or "dword" or "float" or "char_string" => normalized,
            _ => "word"
        };
    }

    private static void EnsureColumnExists(
        SqliteConnection connection,
        string tableName,
        string columnName,
        string columnDefinition)
    {
        using var inspectCommand = connection.CreateCommand();
        inspectCommand.CommandText = $"PRAGMA table_info({tableName});";
        using var reader = inspectCommand.ExecuteReader();
        while (reader.Read())
        {
            var existingColumnName = reader.GetString(1);
            if (string.Equals(existingColumnName, columnName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        using var alterCommand = connection.CreateCommand();
        alterCommand.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDefinition};";
        alterCommand.ExecuteNonQuery();
    }

    private static string NormalizeHidReaderMode(string? readerMode)
    {
        var normalized = (readerMode ?? string.Empty).Trim().ToLowerInvariant();
        // Only "hid_direct", in any casing, survives. Every other value becomes "rawinput".
        return string.Equals(normalized, "hid_direct", StringComparison.Ordinal)
            ? "hid_direct"
            : "rawinput";
    }

    /// <summary>
    /// Finds the first feature row for the app and code and updates its name, order and flag, or
    /// inserts a new one. Extra rows with the same code are left as they are.
    /// </summary>
    private static long EnsureFeatureRecord(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string appUuid,
        string featureCode,
        string featureName,
        int sortOrder,
        bool isEnabled)
    {
        using var queryCommand = connection.CreateCommand();
        queryCommand.Transaction = transaction;
        queryCommand.CommandText = """
SELECT id
FROM app_feature
WHERE app_uuid = $appUuid
  AND feature_code = $featureCode
ORDER BY sort_order ASC, id ASC
LIMIT 1;
""";
        queryCommand.Parameters.AddWithValue("$appUuid", appUuid);
        queryCommand.Parameters.AddWithValue("$featureCode", featureCode);
        var existing = queryCommand.ExecuteScalar();
        if (existing is not null && existing != DBNull.Value)
        {
            var featureId = Convert.ToInt64(existing);
            using var updateCommand = connection.CreateCommand();
            updateCommand.Transaction = transaction;
            updateCommand.CommandText = """
UPDATE app_feature
SET
    feature_name = $featureName,
    sort_order = $sortOrder,
    is_enabled = $isEnabled,
    updated_at = $updatedAt
WHERE id = $id;
""";
            updateCommand.Parameters.AddWithValue("$id", featureId);
            updateCommand.Parameters.AddWithValue("$featureName", featureName);
            updateCommand.Parameters.AddWithValue("$sortOrder", sortOrder);
            updateCommand.Parameters.AddWithValue("$isEnabled", isEnabled ? 1 : 0);
            updateCommand.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
            updateCommand.ExecuteNonQuery();
            return featureId;
        }

        return CreateFeatureRecord(connection, transaction, appUuid, featureCode, featureName, sortOrder, isEnabled);
    }

    private static long CreateFeatureRecord(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string appUuid,
        string featureCode,
        string featureName,
        int sortOrder,
        bool isEnabled)
    {
        using var insertCommand = connection.CreateCommand();
        insertCommand.Transaction = transaction;
        insertCommand.CommandText = """
INSERT INTO app_feature (
    app_uuid,
    feature_code,
    feature_name,
    sort_order,
    is_enabled,
    created_at,
    updated_at
) VALUES (
    $appUuid,
    $featureCode,
    $featureName,
    $sortOrder,
    $isEnabled,
    $createdAt,
    $updatedAt
);
""";
        insertCommand.Parameters.AddWithValue("$appUuid", appUuid);
        insertCommand.Parameters.AddWithValue("$featureCode", featureCode);
        insertCommand.Parameters.AddWithValue("$featureName", featureName);
        insertCommand.Parameters.AddWithValue("$sortOrder", sortOrder);
        insertCommand.Parameters.AddWithValue("$isEnabled", isEnabled ? 1 : 0);
        insertCommand.Parameters.AddWithValue("$createdAt", KstTime.NowIsoString());
        insertCommand.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
        insertCommand.ExecuteNonQuery();

        // last_insert_rowid is per connection, so it must run on the same connection and
        // transaction as the insert.
        using var lastInsertCommand = connection.CreateCommand();
        lastInsertCommand.Transaction = transaction;
        lastInsertCommand.CommandText = "SELECT last_insert_rowid();";
        return Convert.ToInt64(lastInsertCommand.ExecuteScalar());
    }

    private static void DeleteFeatureRecordsByCode(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string appUuid,
        string featureCode)
    {
        // Ids are collected and the reader is closed before deleting. Child params and label
        // routes are removed before their feature rows, since no foreign keys cascade.
        var featureIds = new List<long>();
        using var queryCommand = connection.CreateCommand();
        queryCommand.Transaction = transaction;
        queryCommand.CommandText = """
SELECT id
FROM app_feature
WHERE app_uuid = $appUuid
  AND feature_code = $featureCode;
""";
        queryCommand.Parameters.AddWithValue("$appUuid", appUuid);
        queryCommand.Parameters.AddWithValue("$featureCode", featureCode);
        using (var reader = queryCommand.ExecuteReader())
        {
            while (reader.Read())
            {
                featureIds.Add(reader.GetInt64(0));
            }
        }

        foreach (var featureId in featureIds)
        {
            using var deleteParamsCommand = connection.CreateCommand();
            deleteParamsCommand.Transaction = transaction;
            deleteParamsCommand.CommandText = """
DELETE FROM app_feature_param
WHERE feature_id = $featureId;
""";
            deleteParamsCommand.Parameters.AddWithValue("$featureId", featureId);
            deleteParamsCommand.ExecuteNonQuery();

            using var deleteRoutesCommand = connection.CreateCommand();
            deleteRoutesCommand.Transaction = transaction;
            deleteRoutesCommand.CommandText = """
DELETE FROM app_feature_label_route
WHERE feature_id = $featureId;
""";
            deleteRoutesCommand.Parameters.AddWithValue("$featureId", featureId);
            deleteRoutesCommand.ExecuteNonQuery();
        }

        using var deleteFeatureCommand = connection.CreateCommand();
        deleteFeatureCommand.Transaction = transaction;
        deleteFeatureCommand.CommandText = """
DELETE FROM app_feature
WHERE app_uuid = $appUuid
  AND feature_code = $featureCode;
""";
        deleteFeatureCommand.Parameters.AddWithValue("$appUuid", appUuid);
        deleteFeatureCommand.Parameters.AddWithValue("$featureCode", featureCode);
        deleteFeatureCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Updates the first param row with this key, or inserts one. A null value is stored as SQL
    /// NULL.
    /// </summary>
    private static void UpsertFeatureParamValue(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long featureId,
        string paramKey,
        string? paramValue,
        string valueType)
    {
        using var queryCommand = connection.CreateCommand();
        queryCommand.Transaction = transaction;
        queryCommand.CommandText = """
SELECT id
FROM app_feature_param
WHERE feature_id = $featureId
  AND param_key = $paramKey
LIMIT 1;
""";
        queryCommand.Parameters.AddWithValue("$featureId", featureId);
        queryCommand.Parameters.AddWithValue("$paramKey", paramKey);
        var existing = queryCommand.ExecuteScalar();

        if (existing is not null && existing != DBNull.Value)
        {
            using var updateCommand = connection.CreateCommand();
            updateCommand.Transaction = transaction;
            updateCommand.CommandText = """
UPDATE app_feature_param
SET
    param_value = $paramValue,
    value_type = $valueType,
    updated_at = $updatedAt
WHERE id = $id;
""";
            updateCommand.Parameters.AddWithValue("$id", Convert.ToInt64(existing));
            updateCommand.Parameters.AddWithValue("$paramValue", (object?)paramValue ?? DBNull.Value);
            updateCommand.Parameters.AddWithValue("$valueType", valueType);
            updateCommand.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
            updateCommand.ExecuteNonQuery();
            return;
        }

        using var insertCommand = connection.CreateCommand();
        insertCommand.Transaction = transaction;
        insertCommand.CommandText = """
INSERT INTO app_feature_param (
    feature_id,
    param_key,
    param_value,
    value_type,
    created_at,
    updated_at
) VALUES (
    $featureId,
    $paramKey,
    $paramValue,
    $valueType,
    $createdAt,
    $updatedAt
);
""";
        insertCommand.Parameters.AddWithValue("$featureId", featureId);
        insertCommand.Parameters.AddWithValue("$paramKey", paramKey);
        insertCommand.Parameters.AddWithValue("$paramValue", (object?)paramValue ?? DBNull.Value);
        insertCommand.Parameters.AddWithValue("$valueType", valueType);
        insertCommand.Parameters.AddWithValue("$createdAt", KstTime.NowIsoString());
        insertCommand.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
        insertCommand.ExecuteNonQuery();
    }

    private static void ReplaceLabelPrinterRoutes(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long featureId,
        IEnumerable<LocalLabelPrinterRouteEntry> routes)
    {
        // Routes are fully replaced. A null route list leaves the feature with no routes. Route
        // ids are regenerated on every save.
        using var deleteCommand = connection.CreateCommand();
        deleteCommand.Transaction = transaction;
        deleteCommand.CommandText = """
DELETE FROM app_feature_label_route
WHERE feature_id = $featureId;
""";
        deleteCommand.Parameters.AddWithValue("$featureId", featureId);
        deleteCommand.ExecuteNonQuery();

        foreach (var route in routes ?? Array.Empty<LocalLabelPrinterRouteEntry>())
        {
            using var insertCommand = connection.CreateCommand();
            insertCommand.Transaction = transaction;
            insertCommand.CommandText = """
INSERT INTO app_feature_label_route (
    feature_id,
    route_key,
    route_name,
    template_code,
    result_mode,
    pipe_name,
    js_function,
    local_db_key,
    is_enabled,
    sort_order,
    created_at,
    updated_at
) VALUES (
    $featureId,
    $routeKey,
    $routeName,
    $templateCode,
    $resultMode,
    $pipeName,
    $jsFunction,
    $localDbKey,
    $isEnabled,
    $sortOrder,
    $createdAt,
    $updatedAt
);
""";
            insertCommand.Parameters.AddWithValue("$featureId", featureId);
            insertCommand.Parameters.AddWithValue("$routeKey", route.RouteKey);
            insertCommand.Parameters.AddWithValue("$routeName", route.RouteName);
            insertCommand.Parameters.AddWithValue("$templateCode", route.TemplateCode);
            insertCommand.Parameters.AddWithValue("$resultMode", route.ResultMode);
            insertCommand.Parameters.AddWithValue("$pipeName", route.PipeName);
            insertCommand.Parameters.AddWithValue("$jsFunction", route.JsFunction);
            insertCommand.Parameters.AddWithValue("$localDbKey", route.LocalDbKey);
            insertCommand.Parameters.AddWithValue("$isEnabled", route.IsEnabled ? 1 : 0);
            insertCommand.Parameters.AddWithValue("$sortOrder", route.SortOrder);
            insertCommand.Parameters.AddWithValue("$createdAt", KstTime.NowIsoString());
            insertCommand.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
            insertCommand.ExecuteNonQuery();
        }
    }
}
