/*
 * Stores the program's local settings, message logs and device and site catalogs in one SQLite
 * file, and offers typed read and replace operations over them. The constructor sets up the native
 * SQLite provider once per process, builds a connection string, and creates or extends the schema.
 * Most public methods then open their own short-lived connection inside ExecuteWithRetry, which
 * reruns the whole unit of work when SQLite reports a busy or locked database. Writes that touch
 * several rows run in one transaction, usually deleting a set and inserting it again. Per-app
 * feature settings (label printer, TCP, WebSocket, serial, Modbus, app-call routes) share the
 * app_feature and app_feature_param tables, keyed by app UUID and feature code, with every
 * parameter stored as text and read back with defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace Ralmenix.Shared;

/// <summary>
/// The only instance state is the connection string, so no connection stays open between calls.
/// Each new instance runs the schema setup again, which is harmless because every statement there
/// is conditional.
/// </summary>
internal sealed class LocalAppConfigStore
{
    /// <summary>
    /// Key of an app_instance row that SaveConfig seeds with "0" whenever it is missing. SaveConfig
    /// never overwrites it once it exists.
    /// </summary>
    private const string IsDeveloperDeviceConfigKey = "is_developer_device";
    private const int BusyTimeoutSeconds = 10;
    /// <summary>
    /// Number of retries after the first try, so an operation runs at most 6 times (attempts 0 to
    /// 5) before a lock error reaches the caller.
    /// </summary>
    private const int LockRetryCount = 5;
    /// <summary>
    /// Base wait that grows with each retry: 200, 400, 600, 800 and 1000 ms, so at most 3000 ms of
    /// sleeping in total before the last attempt.
    /// </summary>
    private const int LockRetryDelayMilliseconds = 200;
    private const string DatabaseFileName = "local.db";
    /// <summary>
    /// Lock object shared by all instances so that the provider registration in
    /// EnsureProviderInitialized runs at most once per process, even when instances are built on
    /// several threads.
    /// </summary>
    private static readonly object ProviderSync = new();
    /// <summary>
    /// Set only inside the lock after the provider has been registered. Later constructions see
    /// true and skip setup.
    /// </summary>
    private static bool providerInitialized;
    /// <summary>
    /// Built once in the constructor and reused by OpenConnection for every new connection this
    /// instance opens.
    /// </summary>
    private readonly string connectionString;

    /// <summary>
    /// Construction order matters: the provider must be registered before the first connection
    /// opens, and the connection string must exist before Initialize can open one.
    /// </summary>
    public LocalAppConfigStore()
    {
        // Runs before any SqliteConnection is created, because opening a connection needs a
        // registered native provider.
        EnsureProviderInitialized();
        var databasePath = WindowsAppStoragePaths.ResolveDatabasePath(DatabaseFileName);
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = BusyTimeoutSeconds
        }.ToString();
        // Creates the tables and indexes and upgrades older layouts, so every method below can
        // assume the schema exists.
        Initialize();
    }

    /// <summary>
    /// Returns the GUID stored under key in hyphenated uppercase form, creating one if needed. A
    /// stored value in braces or in lowercase still parses, is written back in the canonical form
    /// and returned. A missing, empty or unparsable value is replaced by a new GUID. Each write
    /// goes through SaveConfig, so the developer flag row is also seeded.
    /// </summary>
    public string GetOrCreateUppercaseUuid(string key)
    {
        // A null result makes Guid.TryParse return false, which leads to the generation branch
        // below.
        var existingValue = TryGetConfig(key);
        if (Guid.TryParse(existingValue, out var guid))
        {
            var normalized = guid.ToString("D").ToUpperInvariant();
            // Ordinal comparison, so a value that differs only in letter case or formatting is
            // rewritten. A value already in canonical form causes no write.
            if (!string.Equals(existingValue, normalized, StringComparison.Ordinal))
            {
                SaveConfig(key, normalized);
            }

            return normalized;
        }

        var generated = Guid.NewGuid().ToString("D").ToUpperInvariant();
        SaveConfig(key, generated);
        return generated;
    }

    /// <summary>
    /// Upserts one app_instance row keyed by config_key, then makes sure the developer flag row
    /// exists. Both statements run on one connection but are not wrapped in a transaction.
    /// </summary>
    public void SaveConfig(string key, string value)
    {
        // The whole lambda reruns on a busy or locked error. Both statements are idempotent, so
        // repeating them after a partial run gives the same rows.
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // ON CONFLICT relies on config_key being the table's primary key. An existing row
            // keeps its key and gets the new value and timestamp.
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

            using var flagCommand = connection.CreateCommand();
            // INSERT OR IGNORE adds the flag row with "0" only when it is absent. If key is the
            // flag key itself, the first statement has just written it, so this insert does
            // nothing and the caller's value stays.
            flagCommand.CommandText = """
                INSERT OR IGNORE INTO app_instance(config_key, config_value, updated_at)
                VALUES ($key, $value, $updatedAt);
                """;
            flagCommand.Parameters.AddWithValue("$key", IsDeveloperDeviceConfigKey);
            flagCommand.Parameters.AddWithValue("$value", "0");
            flagCommand.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
            flagCommand.ExecuteNonQuery();

            // ExecuteWithRetry needs a result type, so void operations return a dummy 0.
            return 0;
        });
    }

    /// <summary>
    /// Returns the stored value for key, or null when no row exists. config_value is NOT NULL, so a
    /// found row always yields a string, possibly empty.
    /// </summary>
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
            // ExecuteScalar gives null when the query returns no row, and the null-conditional
            // passes that null through.
            return command.ExecuteScalar()?.ToString();
        });
    }

    /// <summary>
    /// Looks up key first in app_instance, then in app_config for each app id in the given order,
    /// and returns the first value that is not blank. Example: an empty string in app_instance and
    /// "x" stored for the second app id returns "x".
    /// </summary>
    public string? TryGetConfigOrOwnedConfig(string key, params string[] appIds)
    {
        var legacyValue = TryGetConfig(key);
        // A whitespace-only value counts as absent, so the owned tables are searched instead.
        if (!string.IsNullOrWhiteSpace(legacyValue))
        {
            return legacyValue;
        }

        // A null array is treated as empty, and blank app ids are skipped without a query.
        foreach (var appId in appIds ?? Array.Empty<string>())
        {
            if (string.IsNullOrWhiteSpace(appId))
            {
                continue;
            }

            var appValue = TryGetOwnedConfig(appId, key);
            if (!string.IsNullOrWhiteSpace(appValue))
            {
                return appValue;
            }
        }

        // Reached when nothing non-blank was found. It returns the app_instance value unchanged,
        // which may be null, empty or whitespace.
        return legacyValue;
    }

    /// <summary>
    /// Lists the mappings of one client, primary ones first, then by sort_order and mes_uuid.
    /// </summary>
    public IReadOnlyList<LocalAppMesMappingEntry> GetAppMesMappings(string clientUuid)
    {
        // Same trim and uppercase as ReplaceAppMesMappings, so a lowercase or padded argument
        // finds rows stored in canonical form. Null becomes an empty string, which only matches
        // rows stored with an empty client_uuid.
        var normalizedClientUuid = (clientUuid ?? string.Empty).Trim().ToUpperInvariant();
        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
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

            var rows = new List<LocalAppMesMappingEntry>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Columns are read by position, so this list must follow the SELECT order. Flags
                // are true only when the stored integer is exactly 1.
                rows.Add(new LocalAppMesMappingEntry(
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

            return rows;
        });
    }

    /// <summary>
    /// Replaces every mapping of one client with the given list in a single transaction. The delete
    /// and all inserts commit together, and a failed insert rolls back the delete as well.
    /// </summary>
    public void ReplaceAppMesMappings(string clientUuid, IReadOnlyList<LocalAppMesMappingEntry>? mappings)
    {
        var normalizedClientUuid = (clientUuid ?? string.Empty).Trim().ToUpperInvariant();
        // A null list deletes the client's mappings and inserts nothing.
        var normalizedMappings = mappings ?? Array.Empty<LocalAppMesMappingEntry>();

        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            // The transaction is disposed without a commit when an exception escapes, which rolls
            // back every change from this attempt before ExecuteWithRetry tries again.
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

            // Each insert is checked against the unique indexes: mes_uuid must be unique in the
            // whole table, not just for this client, and the client's
            // factory/location/line/process/facility combination must be unique. A clash aborts
            // the whole replace.
            foreach (var mapping in normalizedMappings)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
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
                // Negative ids are stored as 0. id is the row's primary key, so each mapping in
                // the table needs its own id.
                command.Parameters.AddWithValue("$id", Math.Max(0L, mapping.Id));
                command.Parameters.AddWithValue("$sitecode", (mapping.Sitecode ?? string.Empty).Trim());
                command.Parameters.AddWithValue("$clientUuid", normalizedClientUuid);
                // mes_uuid is trimmed and uppercased, matching the form GetAppMesMappings compares
                // against through the client key.
                command.Parameters.AddWithValue("$mesUuid", (mapping.MesUuid ?? string.Empty).Trim().ToUpperInvariant());
                command.Parameters.AddWithValue("$factorycode", (mapping.FactoryCode ?? string.Empty).Trim());
                // Negative index values are stored as 0, so the unique combination index treats
                // them as 0.
                command.Parameters.AddWithValue("$locationidx", Math.Max(0, mapping.LocationIdx));
                command.Parameters.AddWithValue("$lineidx", Math.Max(0, mapping.LineIdx));
                command.Parameters.AddWithValue("$processidx", Math.Max(0, mapping.ProcessIdx));
                command.Parameters.AddWithValue("$facilityidx", Math.Max(0, mapping.FacilityIdx));
                command.Parameters.AddWithValue("$isPrimary", mapping.IsPrimary ? 1 : 0);
                command.Parameters.AddWithValue("$isEnabled", mapping.IsEnabled ? 1 : 0);
                command.Parameters.AddWithValue("$sortOrder", Math.Max(0, mapping.SortOrder));
                // One timestamp parameter fills both created_at and updated_at, because every row
                // here is newly inserted.
                command.Parameters.AddWithValue("$now", KstTime.NowIsoString());
                command.ExecuteNonQuery();
            }

            transaction.Commit();
            return 0;
        });
    }

    /// <summary>
    /// Upserts a value owned by one app. The conflict target is the (app_id, config_key) primary
    /// key, so the same key can hold a separate value for each app.
    /// </summary>
    public void SaveOwnedConfig(string appId, string key, string value)
    {
        ExecuteWithRetry(() =>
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

    /// <summary>
    /// Reads one app-owned value, or null when that app has no row for key.
    /// </summary>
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

    /// <summary>
    /// Appends one message record to app_client_log. log_id comes from AUTOINCREMENT and created_at
    /// is the current timestamp.
    /// </summary>
    public void InsertAppLog(string fromAppId, string toAppId, string messageType, string messageId, string payloadJson)
    {
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = """
                INSERT INTO app_client_log(from_app_id, to_app_id, message_type, message_id, payload_json, created_at)
                VALUES ($fromAppId, $toAppId, $messageType, $messageId, $payloadJson, $createdAt);
                """;
            // fromAppId, toAppId and messageType are passed as given. Their columns are NOT NULL,
            // so they must not be null, while messageId and payloadJson fall back to empty
            // strings.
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

    /// <summary>
    /// Returns the oldest log rows, from created_at then log_id, for callers that process and then
    /// delete them with DeleteAppLogs.
    /// </summary>
    public IReadOnlyList<LocalAppLogEntry> ListOldestAppLogs(int limit)
    {
        // Clamps the batch size to 1..500: 0 or a negative value becomes 1, and 1000 becomes 500.
        limit = Math.Max(1, Math.Min(limit, 500));

        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // created_at is text, so the order is textual. log_id breaks ties between rows with
            // the same timestamp and otherwise follows insertion order.
            command.CommandText = """
                SELECT log_id, from_app_id, to_app_id, message_type, message_id, payload_json, created_at
                FROM app_client_log
                ORDER BY created_at ASC, log_id ASC
                LIMIT $limit;
                """;
            command.Parameters.AddWithValue("$limit", limit);

            using var reader = command.ExecuteReader();
            var entries = new List<LocalAppLogEntry>();
            while (reader.Read())
            {
                entries.Add(new LocalAppLogEntry(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetString(6)));
            }

            return entries;
        });
    }

    /// <summary>
    /// Deletes log rows by id in one statement. Duplicates are removed first, and an empty input
    /// returns without opening a connection. A null argument throws before any database work.
    /// </summary>
    public void DeleteAppLogs(IEnumerable<long> logIds)
    {
        var ids = logIds.Distinct().ToArray();
        if (ids.Length == 0)
        {
            return;
        }

        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;

            // Builds one named parameter per id. Example: ids [7, 9] give "DELETE FROM
            // app_client_log WHERE log_id IN ($id0, $id1);" with $id0 = 7 and $id1 = 9.
            var parameterNames = ids.Select((_, index) => $"$id{index}").ToArray();
            command.CommandText = $"DELETE FROM app_client_log WHERE log_id IN ({string.Join(", ", parameterNames)});";
            for (var i = 0; i < ids.Length; i++)
            {
                command.Parameters.AddWithValue(parameterNames[i], ids[i]);
            }

            command.ExecuteNonQuery();
            transaction.Commit();
            return 0;
        });
    }

    /// <summary>
    /// Deletes logs older than threshold and returns how many rows were removed.
    /// </summary>
    public int DeleteAppLogsOlderThan(DateTimeOffset threshold)
    {
        // The threshold is moved to KstTime.Offset and written in round-trip "O" format. The
        // comparison below is textual, so it matches chronological order only when created_at
        // values use the same format and offset.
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
            return command.ExecuteNonQuery();
        });
    }

    /// <summary>
    /// Replaces every value row for one site code in a single transaction: delete by site code,
    /// then insert the given rows under the trimmed site code.
    /// </summary>
    public void ReplaceSitecodeValues(string sitecode, IEnumerable<LocalSitecodeValueEntry> siteValues)
    {
        var normalizedSitecode = (sitecode ?? string.Empty).Trim();
        // Materialised before the retry lambda so the source is enumerated once and a rerun
        // inserts the same rows. A null sequence throws here, before any database work.
        var rows = siteValues.ToArray();
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            using var deleteCommand = connection.CreateCommand();
            deleteCommand.Transaction = transaction;
            // COLLATE NOCASE makes the delete match any letter case, so rows stored under "abc"
            // are removed when "ABC" is passed, and the new rows are stored in the caller's
            // casing.
            deleteCommand.CommandText = """
                DELETE FROM app_sitecode_value
                WHERE sitecode COLLATE NOCASE = $sitecode;
                """;
            deleteCommand.Parameters.AddWithValue("$sitecode", normalizedSitecode);
            deleteCommand.ExecuteNonQuery();

            foreach (var row in rows)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                // INSERT OR REPLACE is keyed on the id primary key, so a row whose id is already
                // used by another site code replaces that row instead of failing.
                command.CommandText = """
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
                command.Parameters.AddWithValue("$id", row.Id);
                command.Parameters.AddWithValue("$sitecode", normalizedSitecode);
                command.Parameters.AddWithValue("$fieldName", row.FieldName);
                command.Parameters.AddWithValue("$fieldValue", row.FieldValue);
                command.Parameters.AddWithValue("$isEnabled", row.IsEnabled ? 1 : 0);
                command.Parameters.AddWithValue("$createdAt", row.CreatedAt);
                command.Parameters.AddWithValue("$updatedAt", row.UpdatedAt);
                command.ExecuteNonQuery();
            }

            transaction.Commit();
            return 0;
        });
    }

    /// <summary>
    /// Same delete-then-insert replacement as ReplaceSitecodeValues, applied to the alias table,
    /// with the same case-insensitive delete and id-keyed replace.
    /// </summary>
    public void ReplaceSitecodeFieldAliases(string sitecode, IEnumerable<LocalSitecodeFieldAliasEntry> fieldAliases)
    {
        var normalizedSitecode = (sitecode ?? string.Empty).Trim();
        // Enumerated once outside the retry so every attempt inserts the same rows. A null
        // sequence throws here.
        var rows = fieldAliases.ToArray();
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();
            using var deleteCommand = connection.CreateCommand();
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = """
                DELETE FROM app_sitecode_field_alias
                WHERE sitecode COLLATE NOCASE = $sitecode;
                """;
            deleteCommand.Parameters.AddWithValue("$sitecode", normalizedSitecode);
            deleteCommand.ExecuteNonQuery();

            foreach (var row in rows)
            {
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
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
                command.Parameters.AddWithValue("$id", row.Id);
                command.Parameters.AddWithValue("$sitecode", normalizedSitecode);
                command.Parameters.AddWithValue("$fieldName", row.FieldName);
                command.Parameters.AddWithValue("$fieldValue", row.FieldValue);
                command.Parameters.AddWithValue("$aliasName", row.AliasName);
                command.Parameters.AddWithValue("$sortOrder", row.SortOrder);
                command.Parameters.AddWithValue("$isEnabled", row.IsEnabled ? 1 : 0);
                command.Parameters.AddWithValue("$createdAt", row.CreatedAt);
                command.Parameters.AddWithValue("$updatedAt", row.UpdatedAt);
                command.ExecuteNonQuery();
            }

            transaction.Commit();
            return 0;
        });
    }

    /// <summary>
    /// Removes all alias and value rows for one site code in one transaction, then compacts the
    /// file if anything was deleted. A blank site code returns without touching the database.
    /// </summary>
    public void ClearSitecodeCatalog(string sitecode)
    {
        var normalizedSitecode = (sitecode ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(normalizedSitecode))
        {
            return;
        }

        // Captured by the retry lambda and summed over both deletes. The VACUUM decision after the
        // commit reads it.
        var deletedRowCount = 0;
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            // Aliases are deleted before values, and both use case-insensitive matching like the
            // replace methods.
            using (var deleteAliasCommand = connection.CreateCommand())
            {
                deleteAliasCommand.Transaction = transaction;
                deleteAliasCommand.CommandText = """
                    DELETE FROM app_sitecode_field_alias
                    WHERE sitecode COLLATE NOCASE = $sitecode;
                    """;
                deleteAliasCommand.Parameters.AddWithValue("$sitecode", normalizedSitecode);
                deletedRowCount += deleteAliasCommand.ExecuteNonQuery();
            }

            using (var deleteValueCommand = connection.CreateCommand())
            {
                deleteValueCommand.Transaction = transaction;
                deleteValueCommand.CommandText = """
                    DELETE FROM app_sitecode_value
                    WHERE sitecode COLLATE NOCASE = $sitecode;
                    """;
                deleteValueCommand.Parameters.AddWithValue("$sitecode", normalizedSitecode);
                deletedRowCount += deleteValueCommand.ExecuteNonQuery();
            }

            transaction.Commit();
            return 0;
        });

        // VACUUM cannot run inside a transaction, so it runs only after the commit, on its own
        // connection.
        if (deletedRowCount > 0)
        {
            VacuumDatabase();
        }
    }

    /// <summary>
    /// Rebuilds the database file to give back the space freed by large deletes. It runs through
    /// ExecuteWithRetry like any other statement.
    /// </summary>
    private void VacuumDatabase()
    {
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText = "VACUUM;";
            command.ExecuteNonQuery();
            return 0;
        });
    }

    /// <summary>
    /// Lists the enabled values of one field for a site code, each joined with an enabled alias
    /// when one exists. Site code and field name must match exactly after trimming, unlike the
    /// case-insensitive deletes. Values without an alias get alias "" and sort order 0. A value
    /// with several enabled aliases appears once for each alias. Rows sort by alias sort order,
    /// then by value text.
    /// </summary>
    public IReadOnlyList<LocalSitecodeOptionEntry> ListSitecodeOptions(string sitecode, string fieldName)
    {
        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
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
            var options = new List<LocalSitecodeOptionEntry>();
            while (reader.Read())
            {
                // id is read as a 32-bit integer even though the column is INTEGER. Positions
                // follow the SELECT list.
                options.Add(new LocalSitecodeOptionEntry(
                    reader.GetInt32(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetInt32(3)));
            }

            return options;
        });
    }

    /// <summary>
    /// Returns every HID device rule, enabled or not, sorted by kind, reader mode, vid, pid and id.
    /// </summary>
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
            var rows = new List<LocalHidDeviceRuleEntry>();
            while (reader.Read())
            {
                rows.Add(new LocalHidDeviceRuleEntry(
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

            return rows;
        });
    }

    /// <summary>
    /// Replaces the whole HID rule table with the given rules in one transaction. A null list
    /// empties the table.
    /// </summary>
    public void ReplaceHidDeviceRules(IReadOnlyList<LocalHidDeviceRuleEntry> rules)
    {
        var normalizedRules = rules ?? Array.Empty<LocalHidDeviceRuleEntry>();

        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            // Deletes every row, not only rows for some device, so the list passed in becomes the
            // complete rule set.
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
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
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
                // id is written as given into the primary key, so two rules with the same id make
                // the insert fail and the replace roll back.
                command.Parameters.AddWithValue("$id", rule.Id);
                // vid and pid are stored trimmed and uppercased, and device_kind lowercased. Reads
                // return the values as stored.
                command.Parameters.AddWithValue("$vid", (rule.Vid ?? string.Empty).Trim().ToUpperInvariant());
                command.Parameters.AddWithValue("$pid", (rule.Pid ?? string.Empty).Trim().ToUpperInvariant());
                command.Parameters.AddWithValue("$deviceKind", (rule.DeviceKind ?? string.Empty).Trim().ToLowerInvariant());
                // Any reader mode other than "hid_direct" (ignoring case and spaces) is stored as
                // "rawinput".
                command.Parameters.AddWithValue("$readerMode", NormalizeHidReaderMode(rule.ReaderMode));
                command.Parameters.AddWithValue("$displayName", (rule.DisplayName ?? string.Empty).Trim());
                command.Parameters.AddWithValue("$isEnabled", rule.IsEnabled ? 1 : 0);
                // Existing timestamps are kept so a round trip through GetHidDeviceRules keeps
                // them. Blank ones get the current time.
                command.Parameters.AddWithValue("$createdAt", string.IsNullOrWhiteSpace(rule.CreatedAt) ? KstTime.NowIsoString() : rule.CreatedAt);
                command.Parameters.AddWithValue("$updatedAt", string.IsNullOrWhiteSpace(rule.UpdatedAt) ? KstTime.NowIsoString() : rule.UpdatedAt);
                command.ExecuteNonQuery();
            }

            transaction.Commit();
            return 0;
        });
    }

    /// <summary>
    /// Returns every exclusion rule, enabled rules first, then by vid, pid and id.
    /// </summary>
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
            var rows = new List<LocalHidDeviceExcludeRuleEntry>();
            while (reader.Read())
            {
                rows.Add(new LocalHidDeviceExcludeRuleEntry(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetInt32(5) == 1,
                    reader.GetString(6),
                    reader.GetString(7)));
            }

            return rows;
        });
    }

    /// <summary>
    /// Replaces the whole exclusion table in one transaction, with the same normalisation as
    /// ReplaceHidDeviceRules apart from the reader mode. A null list empties the table.
    /// </summary>
    public void ReplaceHidDeviceExcludeRules(IReadOnlyList<LocalHidDeviceExcludeRuleEntry> rules)
    {
        var normalizedRules = rules ?? Array.Empty<LocalHidDeviceExcludeRuleEntry>();

        ExecuteWithRetry(() =>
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
                using var command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = """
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
                command.Parameters.AddWithValue("$id", rule.Id);
                command.Parameters.AddWithValue("$vid", (rule.Vid ?? string.Empty).Trim().ToUpperInvariant());
                command.Parameters.AddWithValue("$pid", (rule.Pid ?? string.Empty).Trim().ToUpperInvariant());
                command.Parameters.AddWithValue("$displayName", (rule.DisplayName ?? string.Empty).Trim());
                // Reason and display name are trimmed, and null becomes empty, which fits the NOT
                // NULL columns.
                command.Parameters.AddWithValue("$reason", (rule.Reason ?? string.Empty).Trim());
                command.Parameters.AddWithValue("$isEnabled", rule.IsEnabled ? 1 : 0);
                command.Parameters.AddWithValue("$createdAt", string.IsNullOrWhiteSpace(rule.CreatedAt) ? KstTime.NowIsoString() : rule.CreatedAt);
                command.Parameters.AddWithValue("$updatedAt", string.IsNullOrWhiteSpace(rule.UpdatedAt) ? KstTime.NowIsoString() : rule.UpdatedAt);
                command.ExecuteNonQuery();
            }

            transaction.Commit();
            return 0;
        });
    }

    /// <summary>
    /// Loads the label printer feature of one app: its enabled flag, its connection parameters and
    /// its routes. Only the first PRINTER_LABEL_ZPL feature by sort_order and id is used, and
    /// defaults fill missing parameters.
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

            // This reader stays open while the parameter and route queries below run on the same
            // connection. It is disposed when the lambda ends.
            using var featureReader = featureCommand.ExecuteReader();
            if (!featureReader.Read())
            {
                // No feature row yields the Default settings object. Nothing is created until
                // SaveLabelPrinterSettings runs.
                return LocalLabelPrinterFeatureSettings.Default;
            }

            var featureId = featureReader.GetInt64(0);
            var isEnabled = featureReader.GetInt32(1) == 1;
            // Case-insensitive keys, so "IP" and "ip" are the same parameter. Rows are read in id
            // order, so when a key occurs twice the newest row wins.
            var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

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
                    // COALESCE in the query turns NULL parameter values into "", so GetString
                    // never sees a null.
                    parameters[paramReader.GetString(0)] = paramReader.GetString(1);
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
                    // Route columns are read by position in SELECT order. A route is enabled only
                    // when the stored flag is exactly 1.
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

            // A missing parameter falls back to "usb", "", "none" and "" respectively. A present
            // but empty parameter stays empty (see GetDictionaryValue).
            return new LocalLabelPrinterFeatureSettings(
                isEnabled,
                GetDictionaryValue(parameters, "connection_type", "usb"),
                GetDictionaryValue(parameters, "ip", string.Empty),
                GetDictionaryValue(parameters, "transport_mode", "none"),
                GetDictionaryValue(parameters, "transport_url", string.Empty),
                routes);
        });
    }

    /// <summary>
    /// Writes the label printer feature of one app in one transaction: reuse or create the feature
    /// row, upsert the four parameters, then replace all routes.
    /// </summary>
    public void SaveLabelPrinterSettings(string appUuid, LocalLabelPrinterFeatureSettings settings)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        // A null settings object saves the Default values, which also replaces the routes with
        // Default's route list.
        var normalizedSettings = settings ?? LocalLabelPrinterFeatureSettings.Default;
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            // EnsureFeatureRecord keeps an existing feature id, so parameters and routes stay
            // attached to the same row. Its sort order is always written as 30.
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

            // Routes are deleted and inserted again under the same feature id, so their own ids
            // change on every save.
            ReplaceLabelPrinterRoutes(connection, transaction, featureId, normalizedSettings.Routes);
            transaction.Commit();
            return 0;
        });
    }

    /// <summary>
    /// Builds one TCP client entry for each TCP_CLIENT_TEXT feature row of the app, in sort_order
    /// then id order, with each entry's settings taken from its parameter rows.
    /// </summary>
    public IReadOnlyList<LocalTcpClientEntry> GetTcpClientSettings(string appUuid)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        return ExecuteWithRetry(() =>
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
            var entries = new List<LocalTcpClientEntry>();
            while (featureReader.Read())
            {
                var featureId = featureReader.GetInt64(0);
                var isEnabled = featureReader.GetInt32(1) == 1;
                var sortOrder = featureReader.GetInt32(2);
                // A fresh dictionary per feature so parameters never leak between entries. Keys
                // ignore case.
                var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                // These are using-declarations inside the loop body, so each parameter command and
                // reader is disposed at the end of its iteration while the feature reader stays
                // open.
                using var paramCommand = connection.CreateCommand();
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
                    parameters[paramReader.GetString(0)] = paramReader.GetString(1);
                }

                entries.Add(new LocalTcpClientEntry(
                    featureId,
                    GetDictionaryValue(parameters, "client_key", $"TCP_{entries.Count + 1:00}"),
                    GetDictionaryValue(parameters, "display_name", GetDictionaryValue(parameters, "appcall_label", string.Empty)),
                    GetDictionaryValue(parameters, "mes_uuid", string.Empty),
                    GetDictionaryValue(parameters, "ip", string.Empty),
                    NormalizeTcpClientPortText(GetDictionaryValue(parameters, "port", "0")),
                    Array.Empty<LocalTcpClientTagEntry>(),
                    IsTruthyValue(GetDictionaryValue(parameters, "service_auto_start", string.Empty)),
                    isEnabled,
                    Math.Max(sortOrder, entries.Count + 1)));
            }

            return entries;
        });
    }

    /// <summary>
    /// Replaces all TCP client features of one app: every existing feature row and its parameters
    /// are deleted, then one new feature row is created for each entry. All feature ids change on
    /// each save.
    /// </summary>
    public void SaveTcpClientSettings(string appUuid, IReadOnlyList<LocalTcpClientEntry> settings)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        var normalizedSettings = settings ?? Array.Empty<LocalTcpClientEntry>();
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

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
                // The entry's AppCallLabel is written under display_name, which is the key
                // GetTcpClientSettings reads first.
                UpsertFeatureParamValue(connection, transaction, featureId, "display_name", entry.AppCallLabel, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "mes_uuid", entry.MesUuid, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "ip", entry.IpAddress, "string");
                // The port is normalised on write as well as on read, so the stored text is always
                // a non-negative integer.
                UpsertFeatureParamValue(connection, transaction, featureId, "port", NormalizeTcpClientPortText(entry.Port), "int");
                // Only true is stored as "1". False writes NULL, so the parameter row exists with
                // no value.
                UpsertFeatureParamValue(connection, transaction, featureId, "service_auto_start", entry.ServiceAutoStart ? "1" : null, "bool");
            }

            transaction.Commit();
            return 0;
        });
    }

    /// <summary>
    /// The same row-per-entry read as TCP. The owner app defaults to "dalrara" and the key to
    /// "WS_01"…
    /// </summary>
    public IReadOnlyList<LocalWebSocketClientEntry> GetWebSocketSettings(string appUuid)
    {
        // Feature rows are read in the same order as the other feature lists, and each row's
        // parameters are read on the same connection while the feature reader stays open.
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        return ExecuteWithRetry(() =>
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
            var entries = new List<LocalWebSocketClientEntry>();
            while (featureReader.Read())
            {
                var featureId = featureReader.GetInt64(0);
                var isEnabled = featureReader.GetInt32(1) == 1;
                var sortOrder = featureReader.GetInt32(2);
                var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                using var paramCommand = connection.CreateCommand();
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
                    parameters[paramReader.GetString(0)] = paramReader.GetString(1);
                }

                // Unlike the TCP and Modbus readers, no field here is normalised on read: the URL
                // and key come back as stored, and only auto-start is parsed.
                entries.Add(new LocalWebSocketClientEntry(
                    featureId,
                    GetDictionaryValue(parameters, "client_key", $"WS_{entries.Count + 1:00}"),
                    GetDictionaryValue(parameters, "owner_app", RalmenixAppIds.DalraRa),
                    GetDictionaryValue(parameters, "mes_uuid", string.Empty),
                    GetDictionaryValue(parameters, "websocket_url", string.Empty),
                    IsTruthyValue(GetDictionaryValue(parameters, "service_auto_start", string.Empty)),
                    isEnabled,
                    Math.Max(sortOrder, entries.Count + 1)));
            }

            return entries;
        });
    }

    /// <summary>
    /// Replaces all WebSocket client features of one app with new feature rows, one per entry, in
    /// one transaction. Existing feature ids and their parameters are deleted first.
    /// </summary>
    public void SaveWebSocketSettings(string appUuid, IReadOnlyList<LocalWebSocketClientEntry> settings)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        var normalizedSettings = settings ?? Array.Empty<LocalWebSocketClientEntry>();
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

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
                // owner_app and websocket_url are stored as given. A null value becomes a NULL
                // parameter and reads back as "", so the owner fallback on read does not apply.
                UpsertFeatureParamValue(connection, transaction, featureId, "owner_app", entry.OwnerApp, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "mes_uuid", entry.MesUuid, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "websocket_url", entry.WebSocketUrl, "string");
                UpsertFeatureParamValue(connection, transaction, featureId, "service_auto_start", entry.ServiceAutoStart ? "1" : null, "bool");
            }

            transaction.Commit();
            return 0;
        });
    }

    /// <summary>
    /// Builds one serial reader entry for each SERIAL_BARCODE_READER feature of the app. Missing
    /// parameters fall back to 9600 baud, 8 data bits, 1 stop bit, no parity and 1000 ms read and
    /// write timeouts.
    /// </summary>
    public IReadOnlyList<LocalSerialFeatureEntry> GetSerialSettings(string appUuid)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        return ExecuteWithRetry(() =>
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
            var entries = new List<LocalSerialFeatureEntry>();
            while (featureReader.Read())
            {
                var featureId = featureReader.GetInt64(0);
                var isEnabled = featureReader.GetInt32(1) == 1;
                var sortOrder = featureReader.GetInt32(2);
                var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                using var paramCommand = connection.CreateCommand();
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
                    parameters[paramReader.GetString(0)] = paramReader.GetString(1);
                }

                // None of the numeric-looking fields are parsed here: they come back as the stored
                // text, so an invalid stored baud rate reaches the caller unchanged.
                entries.Add(new LocalSerialFeatureEntry(
                    featureId,
                    GetDictionaryValue(parameters, "client_key", $"SERIAL_{entries.Count + 1:00}"),
                    GetDictionaryValue(parameters, "display_name", GetDictionaryValue(parameters, "appcall_label", string.Empty)),
                    GetDictionaryValue(parameters, "mes_uuid", string.Empty),
                    GetDictionaryValue(parameters, "serial_interface", "default"),
                    GetDictionaryValue(parameters, "comport", string.Empty),
                    GetDictionaryValue(parameters, "baudrate", "9600"),
                    GetDictionaryValue(parameters, "databits", "8"),
                    GetDictionaryValue(parameters, "stopbits", "1"),
                    GetDictionaryValue(parameters, "parity", "none"),
                    GetDictionaryValue(parameters, "readtime", "1000"),
                    GetDictionaryValue(parameters, "writetime", "1000"),
                    IsTruthyValue(GetDictionaryValue(parameters, "service_auto_start", string.Empty)),
                    isEnabled,
                    Math.Max(sortOrder, entries.Count + 1)));
            }

            return entries;
        });
    }

    /// <summary>
    /// Replaces all serial reader features of one app. The value_type labels ("int", "string",
    /// "bool") are written as metadata only; reads in this class go by key and ignore them.
    /// </summary>
    public void SaveSerialSettings(string appUuid, IReadOnlyList<LocalSerialFeatureEntry> settings)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        var normalizedSettings = settings ?? Array.Empty<LocalSerialFeatureEntry>();
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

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
                // Serial numbers are stored exactly as given, without the range checks applied to
                // TCP ports or Modbus slave ids.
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

    /// <summary>
    /// Builds one Modbus TCP client entry for each MODBUS_TCP_MASTER feature of the app, including
    /// its tag list and normalised port and slave id.
    /// </summary>
    public IReadOnlyList<LocalModbusClientEntry> GetModbusClientSettings(string appUuid)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        return ExecuteWithRetry(() =>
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
            var entries = new List<LocalModbusClientEntry>();
            while (featureReader.Read())
            {
                var featureId = featureReader.GetInt64(0);
                var isEnabled = featureReader.GetInt32(1) == 1;
                var sortOrder = featureReader.GetInt32(2);
                var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                using var paramCommand = connection.CreateCommand();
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
                    parameters[paramReader.GetString(0)] = paramReader.GetString(1);
                }

                // The raw address list is returned as stored, alongside any tags derived from it.
                var addressList = GetDictionaryValue(parameters, "address_list", string.Empty);
                // Tags come from the JSON in modbus_tags. Missing, malformed or empty JSON yields
                // no tags.
                var tags = ParseTcpClientTags(GetDictionaryValue(parameters, "modbus_tags", string.Empty));
                if (tags.Count == 0)
                {
                    // Without JSON tags, each valid address in the address list becomes an unnamed
                    // tag with function code "3" and type "word". Example: "100, 101 100" yields
                    // tags for "100" and "101".
                    tags = ParseModbusAddressList(addressList)
                        .Select(address => new LocalTcpClientTagEntry(string.Empty, address, "3", "word"))
                        .ToArray();
                }

                entries.Add(new LocalModbusClientEntry(
                    featureId,
                    GetDictionaryValue(parameters, "client_key", $"MODBUS_{entries.Count + 1:00}"),
                    GetDictionaryValue(parameters, "display_name", GetDictionaryValue(parameters, "appcall_label", string.Empty)),
                    GetDictionaryValue(parameters, "mes_uuid", string.Empty),
                    GetDictionaryValue(parameters, "ip", string.Empty),
                    NormalizeTcpClientPortText(GetDictionaryValue(parameters, "port", "0")),
                    NormalizeModbusSlaveIdText(GetDictionaryValue(parameters, "slave_id", "1")),
                    addressList,
                    tags,
                    IsTruthyValue(GetDictionaryValue(parameters, "service_auto_start", string.Empty)),
                    isEnabled,
                    Math.Max(sortOrder, entries.Count + 1)));
            }

            return entries;
        });
    }

    /// <summary>
    /// Replaces all Modbus client features of one app with new rows, one per entry. Tags are stored
    /// as JSON and port and slave id are normalised before writing.
    /// </summary>
    public void SaveModbusClientSettings(string appUuid, IReadOnlyList<LocalModbusClientEntry> settings)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        var normalizedSettings = settings ?? Array.Empty<LocalModbusClientEntry>();
        ExecuteWithRetry(() =>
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
                // The address list is stored raw. On read it is only consulted when the JSON tags
                // produce nothing.
                UpsertFeatureParamValue(connection, transaction, featureId, "address_list", entry.AddressList, "string");
                // When no tag has a name or address, the serializer returns null and the parameter
                // row holds NULL, which reads back as "" and triggers the address-list fallback.
                UpsertFeatureParamValue(connection, transaction, featureId, "modbus_tags", SerializeTcpClientTags(entry.Tags), "json");
                UpsertFeatureParamValue(connection, transaction, featureId, "service_auto_start", entry.ServiceAutoStart ? "1" : null, "bool");
            }

            transaction.Commit();
            return 0;
        });
    }

    /// <summary>
    /// Returns the app-call routes of one app, one per APP_CALL_ROUTE feature row, numbered 1, 2, 3
    /// in sort_order then id order.
    /// </summary>
    public IReadOnlyList<LocalAppCallRouteEntry> GetAppCallRoutes(string appUuid)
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
                  AND feature_code = 'APP_CALL_ROUTE'
                ORDER BY sort_order ASC, id ASC;
                """;
            featureCommand.Parameters.AddWithValue("$appUuid", normalizedAppUuid);

            using var featureReader = featureCommand.ExecuteReader();
            // All feature rows are collected and the reader is closed before any parameter query,
            // unlike the other feature readers, which query while the feature reader is open.
            var features = new List<(long FeatureId, bool IsEnabled)>();
            while (featureReader.Read())
            {
                // Any non-zero is_enabled counts as enabled here, whereas the other readers
                // require exactly 1.
                features.Add((featureReader.GetInt64(0), featureReader.GetInt64(1) != 0L));
            }

            var routes = new List<LocalAppCallRouteEntry>();
            // Stored sort orders are not returned: the running counter renumbers the routes from 1
            // in read order.
            var sortOrder = 1;
            foreach (var feature in features)
            {
                var parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                using var paramCommand = connection.CreateCommand();
                paramCommand.CommandText = """
                    SELECT param_key, COALESCE(param_value, '')
                    FROM app_feature_param
                    WHERE feature_id = $featureId
                    ORDER BY id ASC;
                    """;
                paramCommand.Parameters.AddWithValue("$featureId", feature.FeatureId);

                using var paramReader = paramCommand.ExecuteReader();
                while (paramReader.Read())
                {
                    parameters[paramReader.GetString(0)] = paramReader.GetString(1);
                }

                routes.Add(new LocalAppCallRouteEntry(
                    feature.FeatureId,
                    GetDictionaryValue(parameters, "route_key", GetDictionaryValue(parameters, "route_label", string.Empty)),
                    GetDictionaryValue(parameters, "target_transport", string.Empty),
                    GetDictionaryValue(parameters, "target_client_key", string.Empty),
                    feature.IsEnabled,
                    sortOrder++));
            }

            return routes;
        });
    }

    /// <summary>
    /// Replaces all app-call route features of one app in one transaction. Routes with a blank
    /// label are dropped and not saved.
    /// </summary>
    public void SaveAppCallRoutes(string appUuid, IReadOnlyList<LocalAppCallRouteEntry> routes)
    {
        var normalizedAppUuid = (appUuid ?? string.Empty).Trim();
        var normalizedRoutes = routes ?? Array.Empty<LocalAppCallRouteEntry>();
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var transaction = connection.BeginTransaction();

            DeleteFeatureRecordsByCode(connection, transaction, normalizedAppUuid, "APP_CALL_ROUTE");

            // Filtering is on RouteLabel, the same value stored as route_key below, so every saved
            // route has a non-blank key.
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

    /// <summary>
    /// Registers the dynamic native SQLite provider for the library name "e_sqlite3", using
    /// SharedNativeLibraryAdapter, once per process. raw.SetProvider is process-wide, so the lock
    /// and flag stop a second registration.
    /// </summary>
    private static void EnsureProviderInitialized()
    {
        lock (ProviderSync)
        {
            // Checked inside the lock, so two threads entering together still run the setup once.
            if (providerInitialized)
            {
                return;
            }

            SQLitePCL.SQLite3Provider_dynamic_cdecl.Setup(
                "e_sqlite3",
                new SharedNativeLibraryAdapter("e_sqlite3"));
            raw.SetProvider(new SQLitePCL.SQLite3Provider_dynamic_cdecl());
            providerInitialized = true;
        }
    }

    /// <summary>
    /// Creates every table and index if missing, adds the reader_mode column to older HID rule
    /// tables, and fills blank reader modes, all on one connection inside the retry wrapper.
    /// </summary>
    private void Initialize()
    {
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var initializeCommand = connection.CreateCommand();
            // journal_mode WAL is recorded in the database file, so later connections also use
            // write-ahead logging without setting it again.
            initializeCommand.CommandText = """
                PRAGMA journal_mode = WAL;
                PRAGMA synchronous = NORMAL;
                """;
            initializeCommand.ExecuteNonQuery();

            using var command = connection.CreateCommand();
            // CREATE ... IF NOT EXISTS leaves existing tables untouched, which is why a missing
            // column needs EnsureColumnExists below. app_feature_param has no unique key on
            // (feature_id, param_key); UpsertFeatureParamValue's lookup is what keeps one row per
            // key.
            command.CommandText = """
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
            command.ExecuteNonQuery();

            // Adds reader_mode to an existing HID rule table that lacks it. The NOT NULL DEFAULT
            // gives existing rows "rawinput".
            EnsureColumnExists(connection, "app_hid_device_rule", "reader_mode", "TEXT NOT NULL DEFAULT 'rawinput'");

            using var hidReaderModeCommand = connection.CreateCommand();
            // Any remaining null or blank reader_mode is set to "rawinput", the same default
            // NormalizeHidReaderMode uses.
            hidReaderModeCommand.CommandText = """
                UPDATE app_hid_device_rule
                SET reader_mode = 'rawinput'
                WHERE reader_mode IS NULL
                   OR TRIM(reader_mode) = '';
                """;
            hidReaderModeCommand.ExecuteNonQuery();
            return 0;
        });
    }

    /// <summary>
    /// Opens a new connection and sets its busy timeout. The caller owns the returned connection
    /// and must dispose it.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var setupCommand = connection.CreateCommand();
        // busy_timeout is per connection, so it is set on every open. 10 seconds becomes 10000 ms,
        // during which SQLite itself waits for a lock before reporting SQLITE_BUSY.
        setupCommand.CommandText = $"PRAGMA busy_timeout = {BusyTimeoutSeconds * 1000};";
        setupCommand.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Runs operation, and on a busy or locked SqliteException waits and reruns the whole
    /// operation, including opening a new connection and transaction. Any other exception
    /// propagates at once.
    /// </summary>
    private static T ExecuteWithRetry<T>(Func<T> operation)
    {
        SqliteException? lastException = null;

        // Attempts 0 to 5: the catch filter allows a retry only while attempt is below
        // LockRetryCount, so the error from the last attempt escapes unchanged.
        for (var attempt = 0; attempt <= LockRetryCount; attempt++)
        {
            try
            {
                return operation();
            }
            catch (SqliteException ex) when (IsRetryableLock(ex) && attempt < LockRetryCount)
            {
                // Kept only so the throw after the loop has an exception to rethrow.
                lastException = ex;
                // The wait grows linearly with the attempt number. The first retry waits 200 ms
                // and the fifth 1000 ms, and the thread blocks while sleeping.
                Thread.Sleep(LockRetryDelayMilliseconds * (attempt + 1));
            }
        }

        // Each loop iteration returns, throws, or continues to a later attempt, and the last
        // attempt cannot be caught, so this statement is only a required exit path.
        throw (Exception?)lastException ?? new InvalidOperationException("Unreachable retry state.");
    }

    /// <summary>
    /// Only the primary codes SQLITE_BUSY and SQLITE_LOCKED count as retryable. Constraint
    /// violations and other errors fail at once.
    /// </summary>
    private static bool IsRetryableLock(SqliteException ex)
    {
        return ex.SqliteErrorCode is raw.SQLITE_BUSY or raw.SQLITE_LOCKED;
    }

    /// <summary>
    /// Returns the stored value whenever the key exists, even when it is "". The fallback applies
    /// only to missing keys. Example: client_key saved as NULL reads as "" and keeps that empty
    /// value.
    /// </summary>
    private static string GetDictionaryValue(IReadOnlyDictionary<string, string> values, string key, string fallbackValue)
    {
        return values.TryGetValue(key, out var value) ? value : fallbackValue;
    }

    /// <summary>
    /// Accepts "1", "true", "yes", "on" and "y" in any case and with surrounding spaces. Everything
    /// else, including "" and null, is false.
    /// </summary>
    private static bool IsTruthyValue(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "1" or "true" or "yes" or "on" or "y";
    }

    /// <summary>
    /// Returns the port as canonical integer text, or "0" for null, blank, non-numeric or negative
    /// input. No upper bound is applied, so "70000" stays "70000".
    /// </summary>
    private static string NormalizeTcpClientPortText(string? port)
    {
        return int.TryParse((port ?? string.Empty).Trim(), out var numericPort) && numericPort is >= 0
            ? numericPort.ToString()
            : "0";
    }

    /// <summary>
    /// Returns a slave id in 0..255 as integer text, otherwise "1". Example: "300" and "abc" both
    /// give "1", while " 007 " gives "7".
    /// </summary>
    private static string NormalizeModbusSlaveIdText(string? slaveId)
    {
        return int.TryParse((slaveId ?? string.Empty).Trim(), out var numericSlaveId) &&
               numericSlaveId is >= 0 and <= 255
            ? numericSlaveId.ToString()
            : "1";
    }

    /// <summary>
    /// Parses a JSON array of tag objects into tag entries. Anything other than an array gives an
    /// empty list, and array items that are not objects, or that have neither a name nor an
    /// address, are skipped.
    /// </summary>
    private static IReadOnlyList<LocalTcpClientTagEntry> ParseTcpClientTags(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<LocalTcpClientTagEntry>();
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(json);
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

                // Accepts several spellings of each property, including the PascalCase names that
                // SerializeTcpClientTags writes, so data written by this class can be read back.
                var tagName = ReadJsonString(item, "tag_name", "TagName", "tag", "Tag");
                var address = ReadJsonString(item, "address", "Address");
                // Function code and data type are normalised per tag, so an invalid or missing
                // value becomes "3" or "word".
                var functionCode = NormalizeModbusFunctionCodeText(ReadJsonString(item, "function_code", "FunctionCode"));
                var dataType = NormalizeModbusDataTypeText(ReadJsonString(item, "data_type", "DataType"));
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

    /// <summary>
    /// Splits an address list on commas, spaces, tabs and line breaks and keeps tokens that are
    /// non-negative integers, first occurrence only. Example: "10,abc, -2 10\n11" gives ["10",
    /// "11"]. Tokens keep their text, so "010" and "10" both stay.
    /// </summary>
    private static IReadOnlyList<string> ParseModbusAddressList(string? addressList)
    {
        return ((addressList ?? string.Empty)
                .Split(new[] { ',', ' ', '\r', '\n', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(token => token.Trim())
                .Where(token => int.TryParse(token, out var address) && address >= 0)
                .Distinct(StringComparer.OrdinalIgnoreCase))
            .ToArray();
    }

    /// <summary>
    /// Returns the trimmed text of the first listed property that exists on the object, or "" when
    /// none does. A present but empty property wins over later names.
    /// </summary>
    private static string ReadJsonString(System.Text.Json.JsonElement item, params string[] propertyNames)
    {
        foreach (var propertyName in propertyNames)
        {
            if (item.TryGetProperty(propertyName, out var value))
            {
                // JsonElement.ToString gives the raw text for numbers, so an address written as
                // the number 100 reads as "100".
                return (value.ToString() ?? string.Empty).Trim();
            }
        }

        return string.Empty;
    }

    /// <summary>
    /// Serializes tags for storage after trimming and normalising each one, dropping tags with
    /// neither name nor address. Returns null when nothing is left.
    /// </summary>
    private static string? SerializeTcpClientTags(IReadOnlyList<LocalTcpClientTagEntry>? tags)
    {
        var normalizedItems = (tags ?? Array.Empty<LocalTcpClientTagEntry>())
            .Select(tag => new LocalTcpClientTagEntry(
                (tag.TagName ?? string.Empty).Trim(),
                (tag.Address ?? string.Empty).Trim(),
                NormalizeModbusFunctionCodeText(tag.FunctionCode),
                NormalizeModbusDataTypeText(tag.DataType)))
            .Where(tag => tag.TagName.Length > 0 || tag.Address.Length > 0)
            .Select(tag => new { tag.TagName, tag.FunctionCode, tag.Address, tag.DataType })
            .ToArray();

        return normalizedItems.Length == 0
            ? null
            : System.Text.Json.JsonSerializer.Serialize(normalizedItems);
    }

    /// <summary>
    /// Keeps function codes 1 to 4 as integer text and turns anything else into "3". Example: "04"
    /// gives "4", and "5" gives "3".
    /// </summary>
    private static string NormalizeModbusFunctionCodeText(string? functionCode)
    {
        return int.TryParse((functionCode ?? string.Empty).Trim(), out var numericFunctionCode) &&
               numericFunctionCode is >= 1 and <= 4
            ? numericFunctionCode.ToString()
            : "3";
    }

    /// <summary>
    /// Keeps one of the listed type names in lowercase and turns anything else into "word".
    /// Example: " FLOAT " gives "float".
    /// </summary>
    private static string NormalizeModbusDataTypeText(string? dataType)
    {
        var normalized = (dataType ?? string.Empty).Trim().ToLowerInvariant();
        return normalized is "decimal" or "hex" or "word" or "long" or "dword" or "float" or "char_string"
            ? normalized
            : "word";
    }

    /// <summary>
    /// Only "hid_direct" in any case survives; null, blank and every other value become "rawinput".
    /// </summary>
    private static string NormalizeHidReaderMode(string? readerMode)
    {
        var normalized = (readerMode ?? string.Empty).Trim().ToLowerInvariant();
        return normalized == "hid_direct"
            ? "hid_direct"
            : "rawinput";
    }

    /// <summary>
    /// Finds the first feature row for the app and code, in sort_order then id order, and updates
    /// its name, sort order and enabled flag, or creates a row when none exists. Returns the
    /// feature id. Runs inside the caller's transaction.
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
        using var findCommand = connection.CreateCommand();
        findCommand.Transaction = transaction;
        findCommand.CommandText = """
            SELECT id
            FROM app_feature
            WHERE app_uuid = $appUuid
              AND feature_code = $featureCode
            ORDER BY sort_order ASC, id ASC
            LIMIT 1;
            """;
        findCommand.Parameters.AddWithValue("$appUuid", appUuid);
        findCommand.Parameters.AddWithValue("$featureCode", featureCode);

        var existingId = findCommand.ExecuteScalar();
        // ExecuteScalar returns null for no row, and DBNull is also checked before converting to
        // an id.
        if (existingId != null && existingId != DBNull.Value)
        {
            var featureId = Convert.ToInt64(existingId);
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

        // When no row exists, the new row gets the same name, order and flag the update would have
        // written.
        return CreateFeatureRecord(connection, transaction, appUuid, featureCode, featureName, sortOrder, isEnabled);
    }

    /// <summary>
    /// Inserts one app_feature row in the caller's transaction and returns its new id.
    /// </summary>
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

        using var lastIdCommand = connection.CreateCommand();
        lastIdCommand.Transaction = transaction;
        // last_insert_rowid belongs to the connection, so it must run on the same connection right
        // after the insert to return this row's id.
        lastIdCommand.CommandText = "SELECT last_insert_rowid();";
        return Convert.ToInt64(lastIdCommand.ExecuteScalar());
    }

    /// <summary>
    /// Removes every feature row of one code for an app together with its parameters and label
    /// routes, inside the caller's transaction.
    /// </summary>
    private static void DeleteFeatureRecordsByCode(
        SqliteConnection connection,
        SqliteTransaction transaction,
        string appUuid,
        string featureCode)
    {
        using var findCommand = connection.CreateCommand();
        findCommand.Transaction = transaction;
        findCommand.CommandText = """
            SELECT id
            FROM app_feature
            WHERE app_uuid = $appUuid
              AND feature_code = $featureCode;
            """;
        findCommand.Parameters.AddWithValue("$appUuid", appUuid);
        findCommand.Parameters.AddWithValue("$featureCode", featureCode);

        var featureIds = new List<long>();
        // The ids are collected and the reader closed before any delete, so the deletes do not run
        // while this query is still being read.
        using (var reader = findCommand.ExecuteReader())
        {
            while (reader.Read())
            {
                featureIds.Add(reader.GetInt64(0));
            }
        }

        // Child rows are removed by feature id, since the schema defines no foreign keys to
        // cascade them.
        foreach (var featureId in featureIds)
        {
            using var paramCommand = connection.CreateCommand();
            paramCommand.Transaction = transaction;
            paramCommand.CommandText = """
                DELETE FROM app_feature_param
                WHERE feature_id = $featureId;
                """;
            paramCommand.Parameters.AddWithValue("$featureId", featureId);
            paramCommand.ExecuteNonQuery();

            using var routeCommand = connection.CreateCommand();
            routeCommand.Transaction = transaction;
            routeCommand.CommandText = """
                DELETE FROM app_feature_label_route
                WHERE feature_id = $featureId;
                """;
            routeCommand.Parameters.AddWithValue("$featureId", featureId);
            routeCommand.ExecuteNonQuery();
        }

        // The feature rows themselves go last, with the same app and code filter that found the
        // ids.
        using var deleteCommand = connection.CreateCommand();
        deleteCommand.Transaction = transaction;
        deleteCommand.CommandText = """
            DELETE FROM app_feature
            WHERE app_uuid = $appUuid
              AND feature_code = $featureCode;
            """;
        deleteCommand.Parameters.AddWithValue("$appUuid", appUuid);
        deleteCommand.Parameters.AddWithValue("$featureCode", featureCode);
        deleteCommand.ExecuteNonQuery();
    }

    /// <summary>
    /// Writes one parameter of a feature, updating the existing row for that key or inserting a new
    /// one. This lookup is the only thing that keeps one row per key.
    /// </summary>
    private static void UpsertFeatureParamValue(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long featureId,
        string paramKey,
        string? paramValue,
        string valueType)
    {
        using var findCommand = connection.CreateCommand();
        findCommand.Transaction = transaction;
        findCommand.CommandText = """
            SELECT id
            FROM app_feature_param
            WHERE feature_id = $featureId
              AND param_key = $paramKey
            LIMIT 1;
            """;
        findCommand.Parameters.AddWithValue("$featureId", featureId);
        findCommand.Parameters.AddWithValue("$paramKey", paramKey);

        // LIMIT 1 picks an arbitrary matching row if duplicates exist. Only that row is updated.
        var existingId = findCommand.ExecuteScalar();
        if (existingId != null && existingId != DBNull.Value)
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
            updateCommand.Parameters.AddWithValue("$id", Convert.ToInt64(existingId));
            // A null value is stored as NULL. The feature readers turn it into "" through
            // COALESCE.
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

    /// <summary>
    /// Deletes every label route of a feature and inserts the given routes with new ids, inside the
    /// caller's transaction. A null route list only deletes.
    /// </summary>
    private static void ReplaceLabelPrinterRoutes(
        SqliteConnection connection,
        SqliteTransaction transaction,
        long featureId,
        IEnumerable<LocalLabelPrinterRouteEntry> routes)
    {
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
            // Route fields are written as given. The route columns are NOT NULL, so a null field
            // makes the insert fail and the caller's transaction roll back.
            insertCommand.Parameters.AddWithValue("$routeKey", route.RouteKey);
            insertCommand.Parameters.AddWithValue("$routeName", route.RouteName);
            insertCommand.Parameters.AddWithValue("$templateCode", route.TemplateCode);
            insertCommand.Parameters.AddWithValue("$resultMode", route.ResultMode);
            insertCommand.Parameters.AddWithValue("$pipeName", route.PipeName);
            insertCommand.Parameters.AddWithValue("$jsFunction", route.JsFunction);
            insertCommand.Parameters.AddWithValue("$localDbKey", route.LocalDbKey);
            insertCommand.Parameters.AddWithValue("$isEnabled", route.IsEnabled ? 1 : 0);
            // Sort order is stored unchanged, including zero or negative values.
            // GetLabelPrinterSettings orders by it, then by id.
            insertCommand.Parameters.AddWithValue("$sortOrder", route.SortOrder);
            insertCommand.Parameters.AddWithValue("$createdAt", KstTime.NowIsoString());
            insertCommand.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
            insertCommand.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Adds a column when a table lacks it. The check is case-insensitive on the column name. Table
    /// and column names cannot be bound as parameters, so they are placed in the SQL text, and
    /// callers pass fixed names.
    /// </summary>
    private static void EnsureColumnExists(
        SqliteConnection connection,
        string tableName,
        string columnName,
        string columnDefinition)
    {
        using var infoCommand = connection.CreateCommand();
        infoCommand.CommandText = $"PRAGMA table_info({tableName});";
        using var reader = infoCommand.ExecuteReader();
        while (reader.Read())
        {
            if (string.Equals(reader.GetString(1), columnName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        using var alterCommand = connection.CreateCommand();
        // ALTER TABLE ADD COLUMN with a NOT NULL column needs a non-null default, which the given
        // definition supplies, and the default fills every existing row.
        alterCommand.CommandText = $"ALTER TABLE {tableName} ADD COLUMN {columnName} {columnDefinition};";
        alterCommand.ExecuteNonQuery();
    }
}
