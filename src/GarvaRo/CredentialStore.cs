/*
 * Keeps saved login credentials, an ignore list, global and per-app settings, and bookmarks in one
 * local SQLite file. Credential fields are encrypted with Windows DPAPI for the current user,
 * using the host as entropy. Each data method first calls EnsureInitialized, which creates or
 * upgrades the schema on first use. Save methods create the file when it is absent, while reads
 * and deletes return empty results or do nothing instead. Every unit of work opens its own
 * connection inside ExecuteWithRetry, so a lock error reruns the whole unit after a growing delay.
 * Saved credentials are keyed by a SHA-256 hash of host and trimmed username, because encrypted
 * values can't be compared for equality.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using System.Security.Cryptography;
using System.Text;
using SqliteProvider = SQLitePCL.SQLite3Provider_dynamic_cdecl;
using SqliteRaw = SQLitePCL.raw;
using Ralmenix.Shared;

namespace GarvaRo;

/// <summary>
/// Per-instance state is only the initialized flag, so a second instance on the same file runs
/// Initialize once more. That is harmless because every setup statement can be rerun.
/// </summary>
internal sealed class CredentialStore
{
    /// <summary>
    /// Initialize seeds this key to "0" in app_instance with INSERT OR IGNORE, so a value already
    /// saved through SaveAppConfig is kept.
    /// </summary>
    private const string IsDeveloperDeviceConfigKey = "is_developer_device";
    private const int BusyTimeoutSeconds = 10;
    /// <summary>
    /// With ExecuteWithRetry this allows up to six attempts: the first plus five retries after
    /// delays of 200, 400, 600, 800 and 1000 ms, three seconds of sleep in total.
    /// </summary>
    private const int LockRetryCount = 5;
    private const int LockRetryDelayMilliseconds = 200;
    private const string DatabaseFileName = "local.db";
    private readonly string connectionString;
    private readonly string databasePath;
    /// <summary>
    /// Set only after Initialize returns without throwing, so a failed setup is tried again on the
    /// next call.
    /// </summary>
    private bool initialized;

    /// <summary>
    /// The native SQLite provider must be registered before any SqliteConnection opens. Setting
    /// initializeIfExists to false skips schema setup even when the file exists, so setup waits
    /// until first use. The store always opens the shared local.db and writes no log, so
    /// useAgentDatabase and enableDebugLogging change nothing.
    /// </summary>
    public CredentialStore(bool initializeIfExists = true, bool useAgentDatabase = true, bool enableDebugLogging = false)
    {
        SqliteProvider.Setup("e_sqlite3", new SharedNativeLibraryAdapter("e_sqlite3"));
        SqliteRaw.SetProvider(new SqliteProvider());
        // Resolved once; every later connection and File.Exists check uses this path.
        databasePath = WindowsAppStoragePaths.ResolveDatabasePath(DatabaseFileName);
        // ReadWriteCreate makes opening a connection create an empty file, which is why read paths
        // test File.Exists before EnsureInitialized opens anything.
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = BusyTimeoutSeconds,
        }.ToString();

        if (initializeIfExists && File.Exists(databasePath))
        {
            EnsureInitialized(createIfMissing: false);
        }
    }

    /// <summary>
    /// Checks the file on each call rather than the initialized flag, so it reflects a file created
    /// or removed outside this instance.
    /// </summary>
    public bool DatabaseExists => File.Exists(databasePath);

    /// <summary>
    /// Upserts one row per host and trimmed username. The key comes from BuildUsernameKey, while
    /// the stored username is encrypted exactly as passed, untrimmed. Saving " alice " and then
    /// "alice" for the same host replaces a single row, and the later call's username text and
    /// password win. The database file and schema are created on first use.
    /// </summary>
    public void SaveCredential(string host, string username, string password)
    {
        EnsureInitialized();
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                INSERT INTO saved_credentials(host, username_key, username, password, updated_at)
                VALUES ($host, $usernameKey, $username, $password, $updatedAt)
                ON CONFLICT(host, username_key) DO UPDATE SET
                    username = excluded.username,
                    password = excluded.password,
                    updated_at = excluded.updated_at;
                """;
            command.Parameters.AddWithValue("$host", host);
            command.Parameters.AddWithValue("$usernameKey", BuildUsernameKey(host, username));
            command.Parameters.AddWithValue("$username", Encrypt(username, host));
            command.Parameters.AddWithValue("$password", Encrypt(password, host));
            command.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
            command.ExecuteNonQuery();
            return 0;
        });
    }

    /// <summary>
    /// Returns the credential with the greatest updated_at text for the host, or null when the file
    /// or any matching row is absent. LoadCredentials decrypts every row for the host before the
    /// first is taken.
    /// </summary>
    public SavedCredential? TryGetLatestCredential(string host)
    {
        if (!EnsureInitialized(createIfMissing: false))
        {
            return null;
        }

        return ExecuteWithRetry(() =>
        {
            var credentials = LoadCredentials(host);
            return credentials.Count > 0 ? credentials[0] : null;
        });
    }

    /// <summary>
    /// Usernames come back decrypted, in the same newest-first order as LoadCredentials; a missing
    /// database yields an empty list rather than creating the file.
    /// </summary>
    public List<string> GetSavedUsernames(string host)
    {
        if (!EnsureInitialized(createIfMissing: false))
        {
            return [];
        }

        return ExecuteWithRetry(() =>
        {
            var credentials = LoadCredentials(host);
            var usernames = new List<string>();
            foreach (var credential in credentials)
            {
                usernames.Add(credential.Username);
            }

            return usernames;
        });
    }

    public List<SavedCredential> GetSavedCredentials(string host)
    {
        if (!EnsureInitialized(createIfMissing: false))
        {
            return [];
        }

        // DPAPI or Base64 failures from Decrypt propagate at once, since ExecuteWithRetry retries
        // only SQLite lock errors.
        return ExecuteWithRetry(() => LoadCredentials(host));
    }

    public SavedCredential? TryGetCredential(string host, string username)
    {
        // Blank or whitespace usernames return null without a query. The name is trimmed here and
        // again in BuildUsernameKey, so the lookup matches the key SaveCredential computed for the
        // same host.
        if (!EnsureInitialized(createIfMissing: false) || string.IsNullOrWhiteSpace(username))
        {
            return null;
        }

        var normalizedUsername = username.Trim();

        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT username, password
                FROM saved_credentials
                WHERE host = $host
                  AND username_key = $usernameKey
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$host", host);
            command.Parameters.AddWithValue("$usernameKey", BuildUsernameKey(host, normalizedUsername));
            using var reader = command.ExecuteReader();
            if (!reader.Read())
            {
                return null;
            }

            var decryptedUsername = Decrypt(reader.GetString(0), host);
            var decryptedPassword = Decrypt(reader.GetString(1), host);
            return new SavedCredential(host, decryptedUsername, decryptedPassword);
        });
    }

    /// <summary>
    /// Removes the row whose key matches host plus trimmed username; a missing row or missing file
    /// is a no-op, and this call never creates the database.
    /// </summary>
    public void DeleteCredential(string host, string username)
    {
        if (!EnsureInitialized(createIfMissing: false) || string.IsNullOrWhiteSpace(username))
        {
            return;
        }

        var normalizedUsername = username.Trim();

        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                DELETE FROM saved_credentials
                WHERE host = $host
                  AND username_key = $usernameKey;
                """;
            command.Parameters.AddWithValue("$host", host);
            command.Parameters.AddWithValue("$usernameKey", BuildUsernameKey(host, normalizedUsername));
            command.ExecuteNonQuery();
            return 0;
        });
    }

    /// <summary>
    /// Upserts a single global setting keyed only by config_key; SaveOwnedAppConfig keeps the same
    /// key apart per app_id in app_config.
    /// </summary>
    public void SaveAppConfig(string key, string value)
    {
        EnsureInitialized();
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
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
            return 0;
        });
    }

    public string? TryGetAppConfig(string key)
    {
        if (!EnsureInitialized(createIfMissing: false))
        {
            return null;
        }

        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT config_value
                FROM app_instance
                WHERE config_key = $key
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$key", key);
            // ExecuteScalar gives null when no row matches, so unknown keys return null; a stored
            // value is never null because the column is NOT NULL.
            return command.ExecuteScalar()?.ToString();
        });
    }

    /// <summary>
    /// Returns the enabled mes_uuid values mapped to a client UUID, primary entries first, then by
    /// sort_order and UUID text. The input is normalized first, so an unparseable client UUID
    /// returns empty without touching the database.
    /// </summary>
    public IReadOnlyList<string> GetMesUuids(string clientUuid)
    {
        if (!EnsureInitialized(createIfMissing: false))
        {
            return Array.Empty<string>();
        }

        var normalizedClientUuid = NormalizeConfiguredUuid(clientUuid);
        if (string.IsNullOrWhiteSpace(normalizedClientUuid))
        {
            return Array.Empty<string>();
        }

        return ExecuteWithRetry<IReadOnlyList<string>>(() =>
        {
            using var connection = OpenConnection();
            // Initialize never creates app_mes_mapping, so its absence is checked in sqlite_master
            // and treated as an empty mapping instead of a query error.
            using (var tableCheckCommand = connection.CreateCommand())
            {
                tableCheckCommand.CommandText =
                    """
                    SELECT COUNT(*)
                    FROM sqlite_master
                    WHERE type = 'table'
                      AND name = 'app_mes_mapping';
                    """;
                var exists = Convert.ToInt32(tableCheckCommand.ExecuteScalar() ?? 0) > 0;
                if (!exists)
                {
                    return Array.Empty<string>();
                }
            }

            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT mes_uuid
                FROM app_mes_mapping
                WHERE client_uuid = $clientUuid
                  AND is_enabled = 1
                ORDER BY is_primary DESC, sort_order ASC, mes_uuid ASC;
                """;
            // The normalized uppercase form is compared as plain text, so rows match only when
            // client_uuid is stored in that same form.
            command.Parameters.AddWithValue("$clientUuid", normalizedClientUuid);

            var values = new List<string>();
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // Each stored value is normalized again; unparseable ones are dropped rather than
                // failing the whole read.
                var normalized = NormalizeConfiguredUuid(reader.GetString(0));
                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    values.Add(normalized);
                }
            }

            return values;
        });
    }

    /// <summary>
    /// Guid.TryParse accepts braced, parenthesized, hyphenated and 32-digit forms, and "D" with
    /// ToUpperInvariant gives one canonical shape: 3f2504e0-4f89-11d3-9a0c-0305e82c3301 becomes
    /// 3F2504E0-4F89-11D3-9A0C-0305E82C3301. Null or invalid input yields an empty string, which
    /// callers treat as absent.
    /// </summary>
    private static string NormalizeConfiguredUuid(string? rawValue)
    {
        if (!Guid.TryParse(rawValue, out var guid))
        {
            return string.Empty;
        }

        return guid.ToString("D").ToUpperInvariant();
    }

    /// <summary>
    /// Same upsert pattern as SaveAppConfig, but scoped by app_id, so two apps can hold different
    /// values under one key.
    /// </summary>
    public void SaveOwnedAppConfig(string appId, string key, string value)
    {
        EnsureInitialized();
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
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
    /// Returns null when the file is missing or no row exists for this app_id and key pair.
    /// </summary>
    public string? TryGetOwnedAppConfig(string appId, string key)
    {
        if (!EnsureInitialized(createIfMissing: false))
        {
            return null;
        }

        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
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
    /// A new URL gets a sort_order one above the current maximum, or 1 in an empty table: with
    /// orders 1, 2 and 5 present, the new row gets 6. An existing URL keeps its id, sort_order,
    /// visit_count and created_at; only title and updated_at change.
    /// </summary>
    public void SaveGarvaRoBookmark(string title, string url)
    {
        EnsureInitialized();
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                INSERT INTO garvaro_bookmark(title, url, sort_order, created_at, updated_at)
                VALUES (
                    $title,
                    $url,
                    COALESCE((SELECT MAX(sort_order) + 1 FROM garvaro_bookmark), 1),
                    $now,
                    $now
                )
                ON CONFLICT(url) DO UPDATE SET
                    title = excluded.title,
                    updated_at = excluded.updated_at;
                """;
            command.Parameters.AddWithValue("$title", title);
            command.Parameters.AddWithValue("$url", url);
            command.Parameters.AddWithValue("$now", KstTime.NowIsoString());
            command.ExecuteNonQuery();
            return 0;
        });
    }

    /// <summary>
    /// Bumps visit_count and stamps updated_at, both of which lift the bookmark in
    /// GetGarvaRoBookmarks' ordering. An unknown id updates nothing and raises no error.
    /// </summary>
    public void IncrementGarvaRoBookmarkVisit(long id)
    {
        if (!EnsureInitialized(createIfMissing: false))
        {
            return;
        }

        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                UPDATE garvaro_bookmark
                SET visit_count = visit_count + 1,
                    updated_at = $now
                WHERE id = $id;
                """;
            command.Parameters.AddWithValue("$id", id);
            command.Parameters.AddWithValue("$now", KstTime.NowIsoString());
            command.ExecuteNonQuery();
            return 0;
        });
    }

    public List<GarvaRoBookmark> GetGarvaRoBookmarks()
    {
        if (!EnsureInitialized(createIfMissing: false))
        {
            return [];
        }

        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            // Most visited comes first, then the greatest updated_at text, then positive
            // sort_order values ahead of zero or negative ones, then ascending sort_order, then
            // newest id. Two bookmarks with 3 visits each are ranked by updated_at before
            // sort_order is consulted.
            command.CommandText =
                """
                SELECT id, title, url, sort_order, created_at, updated_at, visit_count
                FROM garvaro_bookmark
                ORDER BY
                    visit_count DESC,
                    updated_at DESC,
                    CASE WHEN sort_order <= 0 THEN 1 ELSE 0 END,
                    sort_order ASC,
                    id DESC;
                """;
            using var reader = command.ExecuteReader();
            var bookmarks = new List<GarvaRoBookmark>();
            while (reader.Read())
            {
                // Each column is read without a null check, which the NOT NULL table definition
                // supports.
                bookmarks.Add(new GarvaRoBookmark(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetInt32(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetInt32(6)));
            }

            return bookmarks;
        });
    }

    /// <summary>
    /// Deletes by id only; a missing row or missing file does nothing.
    /// </summary>
    public void DeleteGarvaRoBookmark(long id)
    {
        if (!EnsureInitialized(createIfMissing: false))
        {
            return;
        }

        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                DELETE FROM garvaro_bookmark
                WHERE id = $id;
                """;
            command.Parameters.AddWithValue("$id", id);
            command.ExecuteNonQuery();
            return 0;
        });
    }

    /// <summary>
    /// Runs the whole schema setup as one retried unit on one connection, so every step can be
    /// rerun. Tables use IF NOT EXISTS, the column add tolerates an existing column, the seed uses
    /// INSERT OR IGNORE, and the credential rebuild clears its own leftovers first.
    /// </summary>
    private void Initialize()
    {
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                PRAGMA journal_mode = WAL;
                PRAGMA synchronous = NORMAL;
                """;
            command.ExecuteNonQuery();

            // The credential table is handled first because it may need rebuilding from an older
            // layout before any credential method runs.
            EnsureSavedCredentialsTable(connection);

            // Ignore entries keep the username as given and are matched by exact text, not through
            // a hashed key.
            using var ignoredCommand = connection.CreateCommand();
            ignoredCommand.CommandText =
                """
                CREATE TABLE IF NOT EXISTS ignored_credentials (
                    host TEXT NOT NULL,
                    username TEXT NOT NULL,
                    updated_at TEXT NOT NULL,
                    PRIMARY KEY(host, username)
                );
                """;
            ignoredCommand.ExecuteNonQuery();

            using var appInstanceCommand = connection.CreateCommand();
            appInstanceCommand.CommandText =
                """
                CREATE TABLE IF NOT EXISTS app_instance (
                    config_key TEXT PRIMARY KEY,
                    config_value TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );
                """;
            appInstanceCommand.ExecuteNonQuery();

            using var appConfigCommand = connection.CreateCommand();
            appConfigCommand.CommandText =
                """
                CREATE TABLE IF NOT EXISTS app_config (
                    app_id TEXT NOT NULL,
                    config_key TEXT NOT NULL,
                    config_value TEXT NOT NULL,
                    updated_at TEXT NOT NULL,
                    PRIMARY KEY(app_id, config_key)
                );
                """;
            appConfigCommand.ExecuteNonQuery();

            using var bookmarkCommand = connection.CreateCommand();
            bookmarkCommand.CommandText =
                """
                CREATE TABLE IF NOT EXISTS garvaro_bookmark (
                    id INTEGER PRIMARY KEY AUTOINCREMENT,
                    title TEXT NOT NULL,
                    url TEXT NOT NULL UNIQUE,
                    sort_order INTEGER NOT NULL DEFAULT 0,
                    visit_count INTEGER NOT NULL DEFAULT 0,
                    created_at TEXT NOT NULL,
                    updated_at TEXT NOT NULL
                );
                """;
            bookmarkCommand.ExecuteNonQuery();

            // Adds visit_count to bookmark tables created before that column existed. On a table
            // that already has it, SQLite fails with a duplicate column error; only that error is
            // swallowed, so other failures still surface.
            try
            {
                using var alterCommand = connection.CreateCommand();
                alterCommand.CommandText =
                    """
                    ALTER TABLE garvaro_bookmark
                    ADD COLUMN visit_count INTEGER NOT NULL DEFAULT 0;
                    """;
                alterCommand.ExecuteNonQuery();
            }
            catch (SqliteException ex) when (ex.SqliteErrorCode == SqliteRaw.SQLITE_ERROR && ex.Message.Contains("duplicate column name", StringComparison.OrdinalIgnoreCase))
            {
            }

            // Seeds the default device profile without overwriting a stored value.
            using var deviceProfileDefaultCommand = connection.CreateCommand();
            deviceProfileDefaultCommand.CommandText =
                """
                INSERT OR IGNORE INTO app_instance(config_key, config_value, updated_at)
                VALUES ($key, $value, $updatedAt);
                """;
            deviceProfileDefaultCommand.Parameters.AddWithValue("$key", IsDeveloperDeviceConfigKey);
            deviceProfileDefaultCommand.Parameters.AddWithValue("$value", "0");
            deviceProfileDefaultCommand.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
            deviceProfileDefaultCommand.ExecuteNonQuery();
            return 0;
        });
    }

    /// <summary>
    /// Creates the credential table when absent and leaves it alone when username_key is already in
    /// its primary key. Otherwise it rebuilds the table: create saved_credentials_v2, copy every
    /// row with a computed key, drop the old table, and rename the copy. The old table is dropped
    /// only after all rows are copied.
    /// </summary>
    private static void EnsureSavedCredentialsTable(SqliteConnection connection)
    {
        if (!SavedCredentialsTableExists(connection))
        {
            CreateSavedCredentialsTable(connection);
            return;
        }

        if (SavedCredentialsUsesCurrentSchema(connection))
        {
            return;
        }

        // Clears any saved_credentials_v2 left by an interrupted rebuild, so the CREATE TABLE
        // below, which lacks IF NOT EXISTS, succeeds.
        using var dropV2Command = connection.CreateCommand();
        dropV2Command.CommandText =
            """
            DROP TABLE IF EXISTS saved_credentials_v2;
            """;
        dropV2Command.ExecuteNonQuery();

        using var createTableCommand = connection.CreateCommand();
        createTableCommand.CommandText =
            """
            CREATE TABLE saved_credentials_v2 (
                host TEXT NOT NULL,
                username_key TEXT NOT NULL,
                username TEXT NOT NULL,
                password TEXT NOT NULL,
                updated_at TEXT NOT NULL,
                PRIMARY KEY(host, username_key)
            );
            """;
        createTableCommand.ExecuteNonQuery();

        // Rows are read fully into memory first, so no reader is open while the inserts run on the
        // same connection.
        var rows = new List<LegacySavedCredentialRow>();
        using (var selectCommand = connection.CreateCommand())
        {
            selectCommand.CommandText =
                """
                SELECT host, username, password, updated_at
                FROM saved_credentials;
                """;
            using var reader = selectCommand.ExecuteReader();
            while (reader.Read())
            {
                rows.Add(new LegacySavedCredentialRow(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3)));
            }
        }

        foreach (var row in rows)
        {
            // The username is decrypted only to derive the key. The encrypted username and
            // password are copied unchanged because the host entropy stays the same. Rows whose
            // trimmed names collide merge into one, keeping the last row read.
            var username = Decrypt(row.EncryptedUsername, row.Host);
            using var insertCommand = connection.CreateCommand();
            insertCommand.CommandText =
                """
                INSERT INTO saved_credentials_v2(host, username_key, username, password, updated_at)
                VALUES ($host, $usernameKey, $username, $password, $updatedAt)
                ON CONFLICT(host, username_key) DO UPDATE SET
                    username = excluded.username,
                    password = excluded.password,
                    updated_at = excluded.updated_at;
                """;
            insertCommand.Parameters.AddWithValue("$host", row.Host);
            insertCommand.Parameters.AddWithValue("$usernameKey", BuildUsernameKey(row.Host, username));
            insertCommand.Parameters.AddWithValue("$username", row.EncryptedUsername);
            insertCommand.Parameters.AddWithValue("$password", row.EncryptedPassword);
            insertCommand.Parameters.AddWithValue("$updatedAt", row.UpdatedAt);
            insertCommand.ExecuteNonQuery();
        }

        using var dropLegacyCommand = connection.CreateCommand();
        dropLegacyCommand.CommandText =
            """
            DROP TABLE saved_credentials;
            """;
        dropLegacyCommand.ExecuteNonQuery();

        using var renameCommand = connection.CreateCommand();
        renameCommand.CommandText =
            """
            ALTER TABLE saved_credentials_v2 RENAME TO saved_credentials;
            """;
        renameCommand.ExecuteNonQuery();
    }

    private static bool SavedCredentialsTableExists(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT 1
            FROM sqlite_master
            WHERE type = 'table'
              AND name = 'saved_credentials'
            LIMIT 1;
            """;
        return command.ExecuteScalar() is not null;
    }

    private static bool SavedCredentialsUsesCurrentSchema(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText = "PRAGMA table_info(saved_credentials);";
        var hasUsernameKey = false;
        var usernameKeyPrimaryKeyIndex = 0;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var columnName = reader.GetString(1);
            var primaryKeyIndex = reader.GetInt32(5);
            if (string.Equals(columnName, "username_key", StringComparison.OrdinalIgnoreCase))
            {
                hasUsernameKey = true;
                usernameKeyPrimaryKeyIndex = primaryKeyIndex;
            }
        }

        return hasUsernameKey && usernameKeyPrimaryKeyIndex > 0;
    }

    /// <summary>
    /// Uses the same layout as the rebuild target, so both paths end with identical schemas.
    /// </summary>
    private static void CreateSavedCredentialsTable(SqliteConnection connection)
    {
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            CREATE TABLE IF NOT EXISTS saved_credentials (
                host TEXT NOT NULL,
                username_key TEXT NOT NULL,
                username TEXT NOT NULL,
                password TEXT NOT NULL,
                updated_at TEXT NOT NULL,
                PRIMARY KEY(host, username_key)
            );
            """;
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Decrypts every row for the host, newest updated_at text first. It runs inside the caller's
    /// ExecuteWithRetry and opens its own connection on each attempt.
    /// </summary>
    private List<SavedCredential> LoadCredentials(string host)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText =
            """
            SELECT username, password
            FROM saved_credentials
            WHERE host = $host
            ORDER BY updated_at DESC;
            """;
        command.Parameters.AddWithValue("$host", host);

        var credentials = new List<SavedCredential>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            var username = Decrypt(reader.GetString(0), host);
            var password = Decrypt(reader.GetString(1), host);
            credentials.Add(new SavedCredential(host, username, password));
        }

        return credentials;
    }

    /// <summary>
    /// Hashes the host, a newline and the trimmed username with SHA-256, returning 64 uppercase hex
    /// characters. The host is not trimmed and case is kept, so "Alice" and "alice" give different
    /// keys while " alice " and "alice" give the same one. The newline keeps host "ab" with user
    /// "c" apart from host "a" with user "bc".
    /// </summary>
    private static string BuildUsernameKey(string host, string username)
    {
        var seed = host + "\n" + username.Trim();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(seed)));
    }

    /// <summary>
    /// Returns false when the database file is missing; otherwise checks for an exact host and
    /// username match.
    /// </summary>
    public bool IsIgnored(string host, string username)
    {
        if (!EnsureInitialized(createIfMissing: false))
        {
            return false;
        }

        return ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT 1
                FROM ignored_credentials
                WHERE host = $host AND username = $username
                LIMIT 1;
                """;
            command.Parameters.AddWithValue("$host", host);
            command.Parameters.AddWithValue("$username", username);
            return command.ExecuteScalar() is not null;
        });
    }

    /// <summary>
    /// Upserts, so a repeat call only refreshes updated_at; creates the database on first use.
    /// </summary>
    public void IgnoreCredential(string host, string username)
    {
        EnsureInitialized();
        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                INSERT INTO ignored_credentials(host, username, updated_at)
                VALUES ($host, $username, $updatedAt)
                ON CONFLICT(host, username) DO UPDATE SET
                    updated_at = excluded.updated_at;
                """;
            command.Parameters.AddWithValue("$host", host);
            command.Parameters.AddWithValue("$username", username);
            command.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
            command.ExecuteNonQuery();
            return 0;
        });
    }

    public void RemoveIgnoredCredential(string host, string username)
    {
        if (!EnsureInitialized(createIfMissing: false))
        {
            return;
        }

        ExecuteWithRetry(() =>
        {
            using var connection = OpenConnection();
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                DELETE FROM ignored_credentials
                WHERE host = $host AND username = $username;
                """;
            command.Parameters.AddWithValue("$host", host);
            command.Parameters.AddWithValue("$username", username);
            command.ExecuteNonQuery();
            return 0;
        });
    }

    /// <summary>
    /// DPAPI with CurrentUser scope ties the ciphertext to the Windows user, and the host bytes act
    /// as entropy, so Decrypt must receive the same host string. The bytes are Base64-encoded to
    /// fit the TEXT columns.
    /// </summary>
    private static string Encrypt(string value, string host)
    {
        var plainBytes = Encoding.UTF8.GetBytes(value);
        var entropyBytes = Encoding.UTF8.GetBytes(host);
        var cipherBytes = ProtectedData.Protect(plainBytes, entropyBytes, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(cipherBytes);
    }

    /// <summary>
    /// Throws if the text is not Base64 or if DPAPI rejects the data, such as data protected under
    /// another user or with a different host as entropy. ExecuteWithRetry does not retry these
    /// exceptions.
    /// </summary>
    private static string Decrypt(string value, string host)
    {
        var cipherBytes = Convert.FromBase64String(value);
        var entropyBytes = Encoding.UTF8.GetBytes(host);
        var plainBytes = ProtectedData.Unprotect(cipherBytes, entropyBytes, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(plainBytes);
    }

    /// <summary>
    /// Returns false only when createIfMissing is false and the file is absent. Otherwise it runs
    /// Initialize once per instance, which creates the file through ReadWriteCreate when needed.
    /// </summary>
    private bool EnsureInitialized(bool createIfMissing = true)
    {
        if (initialized)
        {
            return true;
        }

        if (!createIfMissing && !File.Exists(databasePath))
        {
            return false;
        }

        Initialize();
        initialized = true;
        return true;
    }

    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA busy_timeout = {BusyTimeoutSeconds * 1000};";
        command.ExecuteNonQuery();
        return connection;
    }

    /// <summary>
    /// Reruns the whole delegate, including opening its connection, on a lock error while attempt
    /// is below LockRetryCount. If attempt 0 fails, it sleeps 200 ms; if attempt 4 fails, it sleeps
    /// 1000 ms; a lock error on attempt 5 is rethrown. Any other exception leaves at once.
    /// </summary>
    private static T ExecuteWithRetry<T>(Func<T> operation)
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return operation();
            }
            catch (SqliteException ex) when (IsRetryableLock(ex) && attempt < LockRetryCount)
            {
                Thread.Sleep(LockRetryDelayMilliseconds * (attempt + 1));
            }
        }
    }

    /// <summary>
    /// Only these two primary codes count as lock errors; constraint, I/O and other SQLite errors
    /// are rethrown on the first attempt.
    /// </summary>
    private static bool IsRetryableLock(SqliteException ex)
    {
        return ex.SqliteErrorCode == SqliteRaw.SQLITE_BUSY || ex.SqliteErrorCode == SqliteRaw.SQLITE_LOCKED;
    }
}

/// <summary>
/// Carries decrypted values returned to callers; this class never writes it back.
/// </summary>
internal sealed record SavedCredential(string Host, string Username, string Password);

/// <summary>
/// Mirrors one garvaro_bookmark row; timestamps stay as the stored text.
/// </summary>
internal sealed record GarvaRoBookmark(long Id, string Title, string Url, int SortOrder, string CreatedAt, string UpdatedAt, int VisitCount);

/// <summary>
/// Carries a row from the older credential layout with username and password still encrypted, so
/// they can be copied unchanged into the rebuilt table.
/// </summary>
internal sealed record LegacySavedCredentialRow(string Host, string EncryptedUsername, string EncryptedPassword, string UpdatedAt);
