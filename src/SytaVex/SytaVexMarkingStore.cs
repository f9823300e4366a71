/*
 * Keeps one runtime-state row and a history of completed laser markings in a local SQLite file.
 * The constructor builds the connection string and creates or upgrades the schema. After that,
 * every public method opens its own connection through OpenConnection and disposes it on return.
 * CompleteInFlight only succeeds for the number that MarkInFlight stored, so a marking cycle must
 * call MarkInFlight first. CompleteInFlight then writes or refreshes a 'pending' history row and
 * advances the sequence in one transaction. Pending rows are read in pages by
 * GetPendingBatchAfter, annotated by MarkSyncAttempt, and removed one by one by
 * DeleteAfterServerSaved.
 */
using Microsoft.Data.Sqlite;
using Ralmenix.Shared;

namespace SytaVex;

/// <summary>
/// Mirrors the columns of row 1 of sytavex_runtime_state in the same order that GetRuntimeState
/// reads them.
/// </summary>
internal sealed record SytaVexRuntimeState(
    string BaseNumber,
    int NextSequence,
    string ObjectName,
    string InFlightMarkingNumber,
    string InFlightRequestedAt,
    string UpdatedAt)
{
    /// <summary>
    /// Uses sequence 1 and empty strings, the same values as the column defaults, so a missing row
    /// looks like a freshly seeded one.
    /// </summary>
    public static SytaVexRuntimeState Empty { get; } =
        new(string.Empty, 1, string.Empty, string.Empty, string.Empty, string.Empty);
}

/// <summary>
/// Holds the subset of a history row that GetPendingBatchAfter and GetRecent return.
/// </summary>
internal sealed record SytaVexHistoryItem(
    long HistoryId,
    string MarkingNumber,
    string MarkedAt,
    string LaserIdentifier);

internal sealed class SytaVexMarkingStore
{
    private const string DatabaseFileName = "local.db";
    private const int BusyTimeoutSeconds = 10;
    private readonly string connectionString;

    public SytaVexMarkingStore()
    {
        var databasePath = WindowsAppStoragePaths.ResolveDatabasePath(DatabaseFileName);
        connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            DefaultTimeout = BusyTimeoutSeconds
        }.ToString();
        // Runs schema creation once per store instance, so every later method can assume both
        // tables and state row 1 already exist.
        EnsureDatabase();
    }

    public SytaVexRuntimeState GetRuntimeState()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT base_number,
                   next_sequence,
                   object_name,
                   in_flight_marking_number,
                   in_flight_requested_at,
                   updated_at
            FROM sytavex_runtime_state
            WHERE state_id = 1;
            """;
        using var reader = command.ExecuteReader();
        // EnsureDatabase seeds row 1, so Empty is returned only if that row has been removed
        // outside this class.
        return reader.Read()
            ? new SytaVexRuntimeState(
                reader.GetString(0),
                reader.GetInt32(1),
                reader.GetString(2),
                reader.GetString(3),
                reader.GetString(4),
                reader.GetString(5))
            : SytaVexRuntimeState.Empty;
    }

    /// <summary>
    /// This is an upsert. A first insert writes empty in-flight columns. On conflict, the in-flight
    /// columns are left out of the SET list, so saving settings does not cancel a marking that is
    /// in flight.
    /// </summary>
    public void SaveRuntimeState(string baseNumber, int nextSequence, string objectName)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO sytavex_runtime_state(
                state_id, base_number, next_sequence, object_name,
                in_flight_marking_number, in_flight_requested_at, updated_at)
            VALUES (1, $baseNumber, $nextSequence, $objectName, '', '', $updatedAt)
            ON CONFLICT(state_id) DO UPDATE SET
                base_number = excluded.base_number,
                next_sequence = excluded.next_sequence,
                object_name = excluded.object_name,
                updated_at = excluded.updated_at;
            """;
        command.Parameters.AddWithValue("$baseNumber", baseNumber);
        command.Parameters.AddWithValue("$nextSequence", nextSequence);
        command.Parameters.AddWithValue("$objectName", objectName);
        command.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Stores value.Sequence itself as next_sequence, not Sequence + 1. Only CompleteInFlight
    /// advances the counter, so an abandoned marking reuses the same sequence. One timestamp fills
    /// both in_flight_requested_at and updated_at.
    /// </summary>
    public void MarkInFlight(SytaVexMarkingValue value, string objectName)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            INSERT INTO sytavex_runtime_state(
                state_id, base_number, next_sequence, object_name,
                in_flight_marking_number, in_flight_requested_at, updated_at)
            VALUES (1, $baseNumber, $sequence, $objectName, $markingNumber, $requestedAt, $requestedAt)
            ON CONFLICT(state_id) DO UPDATE SET
                base_number = excluded.base_number,
                next_sequence = excluded.next_sequence,
                object_name = excluded.object_name,
                in_flight_marking_number = excluded.in_flight_marking_number,
                in_flight_requested_at = excluded.in_flight_requested_at,
                updated_at = excluded.updated_at;
            """;
        var requestedAt = KstTime.NowIsoString();
        command.Parameters.AddWithValue("$baseNumber", value.BaseNumber);
        command.Parameters.AddWithValue("$sequence", value.Sequence);
        command.Parameters.AddWithValue("$objectName", objectName);
        command.Parameters.AddWithValue("$markingNumber", value.MarkingNumber);
        command.Parameters.AddWithValue("$requestedAt", requestedAt);
        command.ExecuteNonQuery();
    }

    public long CompleteInFlight(
        SytaVexMarkingValue value,
        string objectName,
        string markedAt,
        string laserIdentifier)
    {
        using var connection = OpenConnection();
        // If anything throws before Commit, disposing the transaction rolls it back. In that case
        // no history row is written and next_sequence is unchanged.
        using var transaction = connection.BeginTransaction();
        using (var statusCommand = connection.CreateCommand())
        {
            statusCommand.Transaction = transaction;
            statusCommand.CommandText = """
                SELECT in_flight_marking_number
                FROM sytavex_runtime_state
                WHERE state_id = 1;
                """;
            // A missing state row yields null and is treated as an empty string. The comparison is
            // ordinal, so case or culture differences count as a mismatch and the method throws.
            var inFlight = statusCommand.ExecuteScalar()?.ToString() ?? string.Empty;
            if (!string.Equals(inFlight, value.MarkingNumber, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("현재 pending 마킹번호와 MS:OK 완료 번호가 일치하지 않습니다.");
            }
        }

        // The history write joins the same transaction as the state update, so either both changes
        // land or neither does.
        var historyId = SaveCompletedHistory(
            connection,
            transaction,
            value,
            objectName,
            markedAt,
            laserIdentifier);

        using (var command = connection.CreateCommand())
        {
            command.Transaction = transaction;
            command.CommandText = """
                UPDATE sytavex_runtime_state
                SET next_sequence = $nextSequence,
                    in_flight_marking_number = '',
                    in_flight_requested_at = '',
                    updated_at = $updatedAt
                WHERE state_id = 1;
                """;
            // The counter moves past the completed value. For example, completing sequence 41
            // stores 42, which is what GetRuntimeState then reports.
            command.Parameters.AddWithValue("$nextSequence", value.Sequence + 1);
            command.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
            command.ExecuteNonQuery();
        }
        transaction.Commit();
        return historyId;
    }

    /// <summary>
    /// Finds history rows with the same marking number and laser identifier and keeps at most one
    /// of them, returning its id. When a match exists, it refreshes the newest matching row in
    /// place instead of inserting a new one.
    /// </summary>
    private static long SaveCompletedHistory(
        SqliteConnection connection,
        SqliteTransaction transaction,
        SytaVexMarkingValue value,
        string objectName,
        string markedAt,
        string laserIdentifier)
    {
        long existingHistoryId;
        using (var existingCommand = connection.CreateCommand())
        {
            existingCommand.Transaction = transaction;
            existingCommand.CommandText = """
                SELECT history_id
                FROM sytavex_marking_history
                WHERE marking_number = $markingNumber
                  AND laser_identifier = $laserIdentifier
                ORDER BY history_id DESC
                LIMIT 1;
                """;
            existingCommand.Parameters.AddWithValue("$markingNumber", value.MarkingNumber);
            existingCommand.Parameters.AddWithValue("$laserIdentifier", laserIdentifier);
            // With no match, ExecuteScalar returns null, which becomes 0. AUTOINCREMENT ids start
            // at 1, so 0 can only mean that no matching row exists.
            existingHistoryId = Convert.ToInt64(existingCommand.ExecuteScalar() ?? 0L);
        }

        // The created_at value is rewritten on refresh as well, so it records the latest
        // completion rather than the first one.
        var createdAt = KstTime.NowIsoString();
        if (existingHistoryId > 0)
        {
            using (var refreshCommand = connection.CreateCommand())
            {
                refreshCommand.Transaction = transaction;
                // Resets all sync columns to 'pending' and blank values, so the refreshed row is
                // picked up again by the next GetPendingBatchAfter pass.
                refreshCommand.CommandText = """
                    UPDATE sytavex_marking_history
                    SET base_number = $baseNumber,
                        sequence_no = $sequence,
                        object_name = $objectName,
                        marked_at = $markedAt,
                        sync_status = 'pending',
                        sync_attempted_at = '',
                        synced_at = '',
                        last_error = '',
                        created_at = $createdAt
                    WHERE history_id = $historyId;
                    """;
                refreshCommand.Parameters.AddWithValue("$baseNumber", value.BaseNumber);
                refreshCommand.Parameters.AddWithValue("$sequence", value.Sequence);
                refreshCommand.Parameters.AddWithValue("$objectName", objectName);
                refreshCommand.Parameters.AddWithValue("$markedAt", markedAt);
                refreshCommand.Parameters.AddWithValue("$createdAt", createdAt);
                refreshCommand.Parameters.AddWithValue("$historyId", existingHistoryId);
                _ = refreshCommand.ExecuteNonQuery();
            }

            // Removes every other row with the same number and laser. For example, if rows 5 and 9
            // match, row 9 was refreshed above and row 5 is deleted here.
            using var deleteCommand = connection.CreateCommand();
            deleteCommand.Transaction = transaction;
            deleteCommand.CommandText = """
                DELETE FROM sytavex_marking_history
                WHERE marking_number = $markingNumber
                  AND laser_identifier = $laserIdentifier
                  AND history_id <> $historyId;
                """;
            deleteCommand.Parameters.AddWithValue("$markingNumber", value.MarkingNumber);
            deleteCommand.Parameters.AddWithValue("$laserIdentifier", laserIdentifier);
            deleteCommand.Parameters.AddWithValue("$historyId", existingHistoryId);
            _ = deleteCommand.ExecuteNonQuery();
            return existingHistoryId;
        }

        using var insertCommand = connection.CreateCommand();
        insertCommand.Transaction = transaction;
        // Both statements run in one command. last_insert_rowid is read on the same connection and
        // transaction, so it returns the id of the row just inserted.
        insertCommand.CommandText = """
            INSERT INTO sytavex_marking_history(
                base_number, sequence_no, marking_number, object_name, laser_identifier,
                marked_at, sync_status, sync_attempted_at, synced_at,
                last_error, created_at)
            VALUES (
                $baseNumber, $sequence, $markingNumber, $objectName, $laserIdentifier,
                $markedAt, 'pending', '', '', '', $createdAt);
            SELECT last_insert_rowid();
            """;
        insertCommand.Parameters.AddWithValue("$baseNumber", value.BaseNumber);
        insertCommand.Parameters.AddWithValue("$sequence", value.Sequence);
        insertCommand.Parameters.AddWithValue("$markingNumber", value.MarkingNumber);
        insertCommand.Parameters.AddWithValue("$objectName", objectName);
        insertCommand.Parameters.AddWithValue("$laserIdentifier", laserIdentifier);
        insertCommand.Parameters.AddWithValue("$markedAt", markedAt);
        insertCommand.Parameters.AddWithValue("$createdAt", createdAt);
        return Convert.ToInt64(insertCommand.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// Clears only the in-flight columns and leaves next_sequence and history untouched. A later
    /// CompleteInFlight for the cleared number will then throw because the numbers no longer match.
    /// </summary>
    public void ClearInFlightForManualRecovery()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE sytavex_runtime_state
            SET in_flight_marking_number = '',
                in_flight_requested_at = '',
                updated_at = $updatedAt
            WHERE state_id = 1;
            """;
        command.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
        command.ExecuteNonQuery();
    }

    public int CountPending()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // The (sync_status, history_id) index covers this filter.
        command.CommandText = "SELECT COUNT(*) FROM sytavex_marking_history WHERE sync_status = 'pending';";
        return Convert.ToInt32(command.ExecuteScalar());
    }

    /// <summary>
    /// Returns the number of rows deleted. The runtime state is not touched, so numbering continues
    /// from the stored next_sequence.
    /// </summary>
    public int ClearAllHistory()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM sytavex_marking_history;";
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Keyset paging: pass 0 for the first page, then the largest history_id returned. For example,
    /// after a page ending at id 120, the next call passes 120 and starts at 121. Results come in
    /// ascending id order, which matches the sync index.
    /// </summary>
    public IReadOnlyList<SytaVexHistoryItem> GetPendingBatchAfter(long afterId, int limit)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT history_id, marking_number, marked_at, laser_identifier
            FROM sytavex_marking_history
            WHERE sync_status = 'pending' AND history_id > $afterId
            ORDER BY history_id
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$afterId", afterId);
        command.Parameters.AddWithValue("$limit", limit);
        var result = new List<SytaVexHistoryItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new SytaVexHistoryItem(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3)));
        }
        return result;
    }

    /// <summary>
    /// Returns rows newest first, whatever their sync status.
    /// </summary>
    public IReadOnlyList<SytaVexHistoryItem> GetRecent(int limit)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT history_id, marking_number, marked_at, laser_identifier
            FROM sytavex_marking_history
            ORDER BY history_id DESC
            LIMIT $limit;
            """;
        command.Parameters.AddWithValue("$limit", limit);
        var result = new List<SytaVexHistoryItem>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            result.Add(new SytaVexHistoryItem(
                reader.GetInt64(0),
                reader.GetString(1),
                reader.GetString(2),
                reader.GetString(3)));
        }
        return result;
    }

    /// <summary>
    /// Applies the same error text to every id inside one transaction and commits once at the end.
    /// Ids that are missing or no longer 'pending' match no row and are skipped silently. The
    /// attempt time is read separately for each row.
    /// </summary>
    public void MarkSyncAttempt(IEnumerable<long> historyIds, string errorMessage)
    {
        using var connection = OpenConnection();
        using var transaction = connection.BeginTransaction();
        foreach (var historyId in historyIds)
        {
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = """
                UPDATE sytavex_marking_history
                SET sync_attempted_at = $attemptedAt,
                    last_error = $errorMessage
                WHERE history_id = $historyId AND sync_status = 'pending';
                """;
            command.Parameters.AddWithValue("$attemptedAt", KstTime.NowIsoString());
            command.Parameters.AddWithValue("$errorMessage", errorMessage);
            command.Parameters.AddWithValue("$historyId", historyId);
            _ = command.ExecuteNonQuery();
        }

        transaction.Commit();
    }

    public int DeletePreviouslySyncedHistory()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // Returns how many rows with status 'synced' were removed. Pending rows are kept.
        command.CommandText = "DELETE FROM sytavex_marking_history WHERE sync_status = 'synced';";
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns true only when exactly one pending row with this id was deleted. It returns false if
    /// the row is already gone or its status is not 'pending'.
    /// </summary>
    public bool DeleteAfterServerSaved(long historyId)
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
            DELETE FROM sytavex_marking_history
            WHERE history_id = $historyId
              AND sync_status = 'pending';
            """;
        command.Parameters.AddWithValue("$historyId", historyId);
        return command.ExecuteNonQuery() == 1;
    }

    private void EnsureDatabase()
    {
        using var connection = OpenConnection();
        using var command = connection.CreateCommand();
        // WAL journaling lets readers continue while a write commits. The CHECK constraint limits
        // the state table to the single row with id 1. ON CONFLICT DO NOTHING seeds that row once
        // and keeps its values on later runs.
        command.CommandText = """
            PRAGMA journal_mode = WAL;
            PRAGMA synchronous = NORMAL;
            CREATE TABLE IF NOT EXISTS sytavex_runtime_state (
                state_id INTEGER PRIMARY KEY CHECK (state_id = 1),
                base_number TEXT NOT NULL DEFAULT '',
                next_sequence INTEGER NOT NULL DEFAULT 1,
                object_name TEXT NOT NULL DEFAULT '',
                in_flight_marking_number TEXT NOT NULL DEFAULT '',
                in_flight_requested_at TEXT NOT NULL DEFAULT '',
                updated_at TEXT NOT NULL DEFAULT ''
            );
            CREATE TABLE IF NOT EXISTS sytavex_marking_history (
                history_id INTEGER PRIMARY KEY AUTOINCREMENT,
                base_number TEXT NOT NULL,
                sequence_no INTEGER NOT NULL,
                marking_number TEXT NOT NULL,
                object_name TEXT NOT NULL,
                laser_identifier TEXT NOT NULL DEFAULT 'A',
                marked_at TEXT NOT NULL,
                sync_status TEXT NOT NULL DEFAULT 'pending',
                sync_attempted_at TEXT NOT NULL DEFAULT '',
                synced_at TEXT NOT NULL DEFAULT '',
                last_error TEXT NOT NULL DEFAULT '',
                created_at TEXT NOT NULL
            );
            CREATE INDEX IF NOT EXISTS ix_sytavex_marking_history_sync
                ON sytavex_marking_history(sync_status, history_id);
            INSERT INTO sytavex_runtime_state(state_id)
            VALUES (1)
            ON CONFLICT(state_id) DO NOTHING;
            """;
        _ = command.ExecuteNonQuery();
        // Runs after CREATE TABLE IF NOT EXISTS, because that statement leaves an existing table's
        // columns unchanged.
        EnsureHistoryIdentifierColumn(connection);
    }

    /// <summary>
    /// Adds laser_identifier to a history table that lacks it. Existing rows then receive the
    /// default 'A'.
    /// </summary>
    private static void EnsureHistoryIdentifierColumn(SqliteConnection connection)
    {
        using (var readCommand = connection.CreateCommand())
        {
            readCommand.CommandText = "PRAGMA table_info(sytavex_marking_history);";
            using var reader = readCommand.ExecuteReader();
            while (reader.Read())
            {
                // Column 1 of table_info is the column name. It is compared case-insensitively
                // because SQLite column names are case-insensitive.
                if (string.Equals(reader.GetString(1), "laser_identifier", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }
        }

        using var command = connection.CreateCommand();
        command.CommandText = """
            ALTER TABLE sytavex_marking_history
            ADD COLUMN laser_identifier TEXT NOT NULL DEFAULT 'A';
            """;
        _ = command.ExecuteNonQuery();
    }

    /// <summary>
    /// Returns an open connection that the caller owns and must dispose. Each method opens a fresh
    /// connection, and busy_timeout applies only to the connection it is set on, so it is set again
    /// every time, here to 10 × 1000 = 10000 ms.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = $"PRAGMA busy_timeout = {BusyTimeoutSeconds * 1000};";
        _ = command.ExecuteNonQuery();
        return connection;
    }
}
