/*
 * Keeps laser marking runtime state in a local SQLite database with three tables: sessions,
 * batches of serial numbers, and one item row per serial. A session row holds the ready context,
 * and GetReadyContext reads the active row with the highest id. CreateBatch writes a batch and its
 * items as requested/pending. ConfirmBatch, MarkBatchError and MarkLatestBatchStopped then move
 * items still in requested to confirmed, error or stopped, and ClearStoppedPendingItems deletes
 * requested or stopped items and any batches left empty. Each public method opens its own
 * connection and runs multi-statement writes in one transaction, so a throw before Commit rolls
 * them back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Ralmenix.Shared;

namespace DalraRa;

/// <summary>
/// Holds no state except the connection string; every call opens and disposes a fresh connection,
/// so no handle stays open between calls.
/// </summary>
internal sealed class DalraRaLaserRuntimeStore
{
    /// <summary>
    /// File name given to the path resolver; a different name points at a different file, which
    /// EnsureDatabase would then set up with empty tables.
    /// </summary>
    private const string DatabaseFileName = "device_runtime.db";
    /// <summary>
    /// Built once in the constructor; ReadWriteCreate lets SQLite create the file when it does not
    /// exist yet.
    /// </summary>
    private readonly string connectionString;

    /// <summary>
    /// Construction does disk I/O: it resolves the path, builds the connection string and creates
    /// the schema, so it throws if the database cannot be opened.
    /// </summary>
    public DalraRaLaserRuntimeStore()
    {
        var databasePath = WindowsAppStoragePaths.ResolveDatabasePath(DatabaseFileName);
        this.connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString();
        // Must come after connectionString is assigned, because EnsureDatabase opens its
        // connection from that field.
        this.EnsureDatabase();
    }

    /// <summary>
    /// Returns null when no session row has is_active = 1. Columns are read by position, so the
    /// ordinals in the constructor call must follow the SELECT order; adding a column means
    /// changing both. The JSON columns go through DeserializeStringArray, so bad JSON yields an
    /// empty array instead of an exception.
    /// </summary>
    public LaserReadyRuntimeContext? GetReadyContext()
    {
        using var connection = this.OpenConnection();
        using var command = connection.CreateCommand();
        command.CommandText = """
SELECT session_id,
       route_key,
       target_transport,
       target_client_key,
       transport_detail,
       serial_head,
       start_no,
       next_start_no,
       digits,
       create_count,
       obj_name,
       obj_names_json,
       resolved_object_names_json,
       file_name,
       status,
       last_marking_mode,
       connected_state,
       last_status_code,
       last_batch_id,
       last_marked_serial_values_json,
       ready_at,
       updated_at
FROM laser_runtime_session
WHERE is_active = 1
ORDER BY session_id DESC
LIMIT 1;
""";
        using var reader = command.ExecuteReader();
        // Only the first row is read; the ORDER BY and LIMIT make it the newest active session
        // when more than one is active.
        if (!reader.Read())
        {
            return null;
        }

        // GetString is safe on the text columns because the schema declares them NOT NULL with
        // defaults, so no NULL can come back.
        return new LaserReadyRuntimeContext(
            reader.GetInt64(0),
            reader.GetString(1),
            reader.GetString(2),
            reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            reader.GetInt32(6),
            reader.GetInt32(7),
            reader.GetInt32(8),
            reader.GetInt32(9),
            reader.GetString(10),
            DeserializeStringArray(reader.GetString(11)),
            DeserializeStringArray(reader.GetString(12)),
            reader.GetString(13),
            reader.GetString(14),
            reader.GetString(15),
            reader.GetString(16),
            reader.GetString(17),
            reader.GetInt64(18),
            DeserializeStringArray(reader.GetString(19)),
            reader.GetString(20),
            reader.GetString(21));
    }

    /// <summary>
    /// Upsert of the ready context. A positive SessionId that still exists is updated in place and
    /// made active. Any other id deactivates all active sessions and inserts a new row. Returns a
    /// copy with SessionId set to the stored row id; for example, SessionId 0 leads to an insert
    /// and the copy carries the new rowid.
    /// </summary>
    public LaserReadyRuntimeContext SaveReadyContext(LaserReadyRuntimeContext context)
    {
        return this.ExecuteWithConnection(connection =>
        {
            using var transaction = connection.BeginTransaction();
            long sessionId;
            // The existence check runs inside the same transaction as the write. A positive id
            // whose row no longer exists falls through to an insert and gets a fresh id; the old
            // id is not reused.
            if (context.SessionId > 0 && SessionExists(connection, transaction, context.SessionId))
            {
                sessionId = context.SessionId;
                using var updateCommand = connection.CreateCommand();
                updateCommand.Transaction = transaction;
                updateCommand.CommandText = """
UPDATE laser_runtime_session
SET route_key = $routeKey,
    target_transport = $targetTransport,
    target_client_key = $targetClientKey,
    transport_detail = $transportDetail,
    serial_head = $serialHead,
    start_no = $startNo,
    next_start_no = $nextStartNo,
    digits = $digits,
    create_count = $createCount,
    obj_name = $objName,
    obj_names_json = $objNamesJson,
    resolved_object_names_json = $resolvedObjectNamesJson,
    file_name = $fileName,
    status = $status,
    last_marking_mode = $lastMarkingMode,
    connected_state = $connectedState,
    last_status_code = $lastStatusCode,
    last_batch_id = $lastBatchId,
    last_marked_serial_values_json = $lastMarkedSerialValuesJson,
    is_active = 1,
    ready_at = $readyAt,
    updated_at = $updatedAt
WHERE session_id = $sessionId;
""";
                // The id is bound here rather than in BindSessionParameters because the shared
                // helper also serves the INSERT, which has no $sessionId.
                BindSessionParameters(updateCommand, context);
                updateCommand.Parameters.AddWithValue("$sessionId", sessionId);
                updateCommand.ExecuteNonQuery();
            }
            else
            {
                // Clearing the active flag before the insert leaves the new row as the only active
                // session. Deactivated rows take the context's UpdatedAtUtc as their updated_at.
                using (var deactivateCommand = connection.CreateCommand())
                {
                    deactivateCommand.Transaction = transaction;
                    deactivateCommand.CommandText = """
UPDATE laser_runtime_session
SET is_active = 0,
    updated_at = $updatedAt
WHERE is_active = 1;
""";
                    deactivateCommand.Parameters.AddWithValue("$updatedAt", context.UpdatedAtUtc);
                    deactivateCommand.ExecuteNonQuery();
                }

                using var insertCommand = connection.CreateCommand();
                insertCommand.Transaction = transaction;
                // Two statements in one command. The INSERT returns no rows, so ExecuteScalar
                // yields the first column of the SELECT, the id of the row just inserted.
                insertCommand.CommandText = """
INSERT INTO laser_runtime_session(
    route_key,
    target_transport,
    target_client_key,
    transport_detail,
    serial_head,
    start_no,
    next_start_no,
    digits,
    create_count,
    obj_name,
    obj_names_json,
    resolved_object_names_json,
    file_name,
    status,
    last_marking_mode,
    connected_state,
    last_status_code,
    last_batch_id,
    last_marked_serial_values_json,
    is_active,
    ready_at,
    updated_at)
VALUES (
    $routeKey,
    $targetTransport,
    $targetClientKey,
    $transportDetail,
    $serialHead,
    $startNo,
    $nextStartNo,
    $digits,
    $createCount,
    $objName,
    $objNamesJson,
    $resolvedObjectNamesJson,
    $fileName,
    $status,
    $lastMarkingMode,
    $connectedState,
    $lastStatusCode,
    $lastBatchId,
    $lastMarkedSerialValuesJson,
    1,
    $readyAt,
    $updatedAt);
SELECT last_insert_rowid();
""";
                BindSessionParameters(insertCommand, context);
                // SQLite integers come back as Int64, so the direct cast to long matches; a null
                // scalar falls back to 0.
                sessionId = (long)(insertCommand.ExecuteScalar() ?? 0L);
            }

            // If any earlier statement throws, the transaction is disposed without Commit and both
            // the deactivation and the write roll back.
            transaction.Commit();
            return context with { SessionId = sessionId };
        });
    }

    /// <summary>
    /// Numbers the batch from context.NextStartNo and writes one item per serial value. The session
    /// row is not written here, so its next_start_no and last_batch_id stay as they were.
    /// </summary>
    public LaserRuntimeBatchRecord CreateBatch(LaserReadyRuntimeContext context, string markingMode, IReadOnlyList<string> serialValues)
    {
        return this.ExecuteWithConnection(connection =>
        {
            using var transaction = connection.BeginTransaction();
            var now = KstTime.NowIsoString();
            var batchStartNo = context.NextStartNo;
            // Example: NextStartNo 100 and five serials give the range 100–104. An empty list
            // gives end = start = 100 through Math.Max, with item_count 0 and no item rows.
            var batchEndNo = context.NextStartNo + Math.Max(serialValues.Count - 1, 0);

            using var batchCommand = connection.CreateCommand();
            batchCommand.Transaction = transaction;
            // completed_at and stopped_at start empty; ConfirmBatch sets completed_at and
            // MarkLatestBatchStopped sets stopped_at.
            batchCommand.CommandText = """
INSERT INTO laser_runtime_batch(
    session_id,
    route_key,
    target_transport,
    target_client_key,
    transport_detail,
    batch_start_no,
    batch_end_no,
    item_count,
    marking_mode,
    status,
    sync_state,
    started_at,
    completed_at,
    stopped_at,
    updated_at)
VALUES (
    $sessionId,
    $routeKey,
    $targetTransport,
    $targetClientKey,
    $transportDetail,
    $batchStartNo,
    $batchEndNo,
    $itemCount,
    $markingMode,
    $status,
    $syncState,
    $startedAt,
    '',
    '',
    $updatedAt);
SELECT last_insert_rowid();
""";
            batchCommand.Parameters.AddWithValue("$sessionId", context.SessionId);
            batchCommand.Parameters.AddWithValue("$routeKey", context.RouteKey);
            batchCommand.Parameters.AddWithValue("$targetTransport", context.TargetTransport);
            batchCommand.Parameters.AddWithValue("$targetClientKey", context.TargetClientKey);
            batchCommand.Parameters.AddWithValue("$transportDetail", context.TransportDetail);
            batchCommand.Parameters.AddWithValue("$batchStartNo", batchStartNo);
            batchCommand.Parameters.AddWithValue("$batchEndNo", batchEndNo);
            batchCommand.Parameters.AddWithValue("$itemCount", serialValues.Count);
            batchCommand.Parameters.AddWithValue("$markingMode", markingMode);
            batchCommand.Parameters.AddWithValue("$status", "requested");
            batchCommand.Parameters.AddWithValue("$syncState", "pending");
            batchCommand.Parameters.AddWithValue("$startedAt", now);
            batchCommand.Parameters.AddWithValue("$updatedAt", now);
            // The new batch id is read back in the same command and becomes the batch_id of every
            // item below.
            var batchId = (long)(batchCommand.ExecuteScalar() ?? 0L);

            // One INSERT per serial, all in the batch's transaction, so a failure on any item also
            // removes the batch row.
            for (var index = 0; index < serialValues.Count; index++)
            {
                using var itemCommand = connection.CreateCommand();
                itemCommand.Transaction = transaction;
                itemCommand.CommandText = """
INSERT INTO laser_runtime_item(
    batch_id,
    session_id,
    serial_no,
    serial_value,
    object_names_json,
    status,
    sync_state,
    confirmed_at,
    updated_at,
    last_error_message)
VALUES (
    $batchId,
    $sessionId,
    $serialNo,
    $serialValue,
    $objectNamesJson,
    $status,
    $syncState,
    '',
    $updatedAt,
    '');
""";
                itemCommand.Parameters.AddWithValue("$batchId", batchId);
                itemCommand.Parameters.AddWithValue("$sessionId", context.SessionId);
                // serial_no comes from position, not from the serial string: start 100 and index 2
                // store 102.
                itemCommand.Parameters.AddWithValue("$serialNo", batchStartNo + index);
                itemCommand.Parameters.AddWithValue("$serialValue", serialValues[index]);
                // Each item stores its own object-name list as JSON; with CreateCount above 1 the
                // names carry a per-index suffix.
                itemCommand.Parameters.AddWithValue("$objectNamesJson", JsonSerializer.Serialize(ResolveObjectNamesForItem(context, index)));
                itemCommand.Parameters.AddWithValue("$status", "requested");
                itemCommand.Parameters.AddWithValue("$syncState", "pending");
                itemCommand.Parameters.AddWithValue("$updatedAt", now);
                itemCommand.ExecuteNonQuery();
            }

            transaction.Commit();
            // The returned record repeats the inserted values; started and updated times are the
            // same timestamp.
            return new LaserRuntimeBatchRecord(
                batchId,
                context.SessionId,
                batchStartNo,
                batchEndNo,
                serialValues.Count,
                markingMode,
                "requested",
                now,
                now);
        });
    }

    /// <summary>
    /// Finds the session's highest batch_id, marks that batch stopped, stops its still-requested
    /// items and recounts item_count from the remaining rows. A session with no batches returns
    /// batch id 0 and false, and nothing changes.
    /// </summary>
    public LaserBatchStopResult MarkLatestBatchStopped(long sessionId)
    {
        return this.ExecuteWithConnection(connection =>
        {
            using var transaction = connection.BeginTransaction();
            var now = KstTime.NowIsoString();
            long batchId = 0;

            using (var selectCommand = connection.CreateCommand())
            {
                selectCommand.Transaction = transaction;
                selectCommand.CommandText = """
SELECT batch_id
FROM laser_runtime_batch
WHERE session_id = $sessionId
ORDER BY batch_id DESC
LIMIT 1;
""";
                selectCommand.Parameters.AddWithValue("$sessionId", sessionId);
                // A query with no rows gives a null scalar, which becomes 0; Convert.ToInt64
                // accepts the Int64 SQLite returns.
                batchId = Convert.ToInt64(selectCommand.ExecuteScalar() ?? 0L);
            }

            // The transaction is committed even though nothing was written, and the zero result is
            // returned.
            if (batchId <= 0)
            {
                transaction.Commit();
                return new LaserBatchStopResult(0, 0, false);
            }

            using (var updateBatchCommand = connection.CreateCommand())
            {
                updateBatchCommand.Transaction = transaction;
                updateBatchCommand.CommandText = """
UPDATE laser_runtime_batch
SET status = 'stopped',
    stopped_at = $stoppedAt,
    updated_at = $updatedAt
WHERE batch_id = $batchId;
""";
                updateBatchCommand.Parameters.AddWithValue("$batchId", batchId);
                updateBatchCommand.Parameters.AddWithValue("$stoppedAt", now);
                updateBatchCommand.Parameters.AddWithValue("$updatedAt", now);
                updateBatchCommand.ExecuteNonQuery();
            }

            // Only requested items change; items already confirmed or in error keep their status.
            using (var updateItemsCommand = connection.CreateCommand())
            {
                updateItemsCommand.Transaction = transaction;
                updateItemsCommand.CommandText = """
UPDATE laser_runtime_item
SET status = 'stopped',
    updated_at = $updatedAt
WHERE batch_id = $batchId
  AND status = 'requested';
""";
                updateItemsCommand.Parameters.AddWithValue("$batchId", batchId);
                updateItemsCommand.Parameters.AddWithValue("$updatedAt", now);
                updateItemsCommand.ExecuteNonQuery();
            }

            // hasItems counts every item row of the batch, whatever its status, so a batch with
            // only confirmed items still reports true.
            var hasItems = false;
            using (var batchItemCountCommand = connection.CreateCommand())
            {
                batchItemCountCommand.Transaction = transaction;
                batchItemCountCommand.CommandText = """
SELECT COUNT(1)
FROM laser_runtime_item
WHERE batch_id = $batchId;
""";
                batchItemCountCommand.Parameters.AddWithValue("$batchId", batchId);
                hasItems = Convert.ToInt32(batchItemCountCommand.ExecuteScalar()) > 0;
            }

            // item_count is recomputed from the rows that exist, so a batch whose items were
            // deleted earlier gets its stored count lowered to match.
            using (var itemCountCommand = connection.CreateCommand())
            {
                itemCountCommand.Transaction = transaction;
                itemCountCommand.CommandText = """
UPDATE laser_runtime_batch
SET item_count = (
        SELECT COUNT(1)
        FROM laser_runtime_item
        WHERE batch_id = $batchId
    ),
    updated_at = $updatedAt
WHERE batch_id = $batchId;
""";
                itemCountCommand.Parameters.AddWithValue("$batchId", batchId);
                itemCountCommand.Parameters.AddWithValue("$updatedAt", now);
                itemCountCommand.ExecuteNonQuery();
            }

            transaction.Commit();
            return new LaserBatchStopResult(batchId, 0, hasItems);
        });
    }

    /// <summary>
    /// Deletes every requested or stopped item of the session across all its batches, then batches
    /// with no items left, then resets the session's last_batch_id to 0. Confirmed and error items,
    /// and their batches, stay. Example: a batch with three requested items and one confirmed item
    /// loses three rows and is kept.
    /// </summary>
    public LaserPendingCleanupResult ClearStoppedPendingItems(long sessionId)
    {
        return this.ExecuteWithConnection(connection =>
        {
            using var transaction = connection.BeginTransaction();
            var now = KstTime.NowIsoString();
            int deletedItems;
            int deletedBatches;

            using (var deleteItemsCommand = connection.CreateCommand())
            {
                deleteItemsCommand.Transaction = transaction;
                deleteItemsCommand.CommandText = """
DELETE FROM laser_runtime_item
WHERE session_id = $sessionId
  AND status IN ('requested', 'stopped');
""";
                deleteItemsCommand.Parameters.AddWithValue("$sessionId", sessionId);
                deletedItems = deleteItemsCommand.ExecuteNonQuery();
            }

            using (var deleteBatchesCommand = connection.CreateCommand())
            {
                deleteBatchesCommand.Transaction = transaction;
                // Runs after the item delete so NOT EXISTS sees the batches that were just
                // emptied. It also removes batches of the session that had no items to begin with,
                // such as one created from an empty serial list.
                deleteBatchesCommand.CommandText = """
DELETE FROM laser_runtime_batch
WHERE session_id = $sessionId
  AND NOT EXISTS (
        SELECT 1
        FROM laser_runtime_item
        WHERE laser_runtime_item.batch_id = laser_runtime_batch.batch_id
    );
""";
                deleteBatchesCommand.Parameters.AddWithValue("$sessionId", sessionId);
                deletedBatches = deleteBatchesCommand.ExecuteNonQuery();
            }

            // last_batch_id is reset even when nothing was deleted.
            using (var sessionUpdateCommand = connection.CreateCommand())
            {
                sessionUpdateCommand.Transaction = transaction;
                sessionUpdateCommand.CommandText = """
UPDATE laser_runtime_session
SET last_batch_id = 0,
    updated_at = $updatedAt
WHERE session_id = $sessionId;
""";
                sessionUpdateCommand.Parameters.AddWithValue("$sessionId", sessionId);
                sessionUpdateCommand.Parameters.AddWithValue("$updatedAt", now);
                sessionUpdateCommand.ExecuteNonQuery();
            }

            transaction.Commit();
            // Both counts are the affected-row counts from the two DELETE statements.
            return new LaserPendingCleanupResult(deletedItems, deletedBatches);
        });
    }

    /// <summary>
    /// Sets the batch to confirmed with completed_at, and sets its requested items to confirmed
    /// with their error message cleared. Stopped or error items keep their status. An unknown id
    /// updates zero rows without an error.
    /// </summary>
    public void ConfirmBatch(long batchId)
    {
        this.ExecuteWithConnection(connection =>
        {
            using var transaction = connection.BeginTransaction();
            var now = KstTime.NowIsoString();

            using (var batchCommand = connection.CreateCommand())
            {
                batchCommand.Transaction = transaction;
                batchCommand.CommandText = """
UPDATE laser_runtime_batch
SET status = 'confirmed',
    completed_at = $completedAt,
    updated_at = $updatedAt
WHERE batch_id = $batchId;
""";
                batchCommand.Parameters.AddWithValue("$batchId", batchId);
                batchCommand.Parameters.AddWithValue("$completedAt", now);
                batchCommand.Parameters.AddWithValue("$updatedAt", now);
                batchCommand.ExecuteNonQuery();
            }

            using (var itemCommand = connection.CreateCommand())
            {
                itemCommand.Transaction = transaction;
                itemCommand.CommandText = """
UPDATE laser_runtime_item
SET status = 'confirmed',
    confirmed_at = $confirmedAt,
    updated_at = $updatedAt,
    last_error_message = ''
WHERE batch_id = $batchId
  AND status = 'requested';
""";
                itemCommand.Parameters.AddWithValue("$batchId", batchId);
                itemCommand.Parameters.AddWithValue("$confirmedAt", now);
                itemCommand.Parameters.AddWithValue("$updatedAt", now);
                itemCommand.ExecuteNonQuery();
            }

            transaction.Commit();
            // The 0 only fills the return value that ExecuteWithConnection's Func needs; callers
            // never see it.
            return 0;
        });
    }

    /// <summary>
    /// Sets the batch to error without touching completed_at. The message is trimmed and a null
    /// becomes an empty string, because last_error_message is NOT NULL.
    /// </summary>
    public void MarkBatchError(long batchId, string errorMessage)
    {
        this.ExecuteWithConnection(connection =>
        {
            using var transaction = connection.BeginTransaction();
            var now = KstTime.NowIsoString();

            using (var batchCommand = connection.CreateCommand())
            {
                batchCommand.Transaction = transaction;
                batchCommand.CommandText = """
UPDATE laser_runtime_batch
SET status = 'error',
    updated_at = $updatedAt
WHERE batch_id = $batchId;
""";
                batchCommand.Parameters.AddWithValue("$batchId", batchId);
                batchCommand.Parameters.AddWithValue("$updatedAt", now);
                batchCommand.ExecuteNonQuery();
            }

            using (var itemCommand = connection.CreateCommand())
            {
                itemCommand.Transaction = transaction;
                // Only items still in requested take the error status and message; confirmed or
                // stopped items keep theirs.
                itemCommand.CommandText = """
UPDATE laser_runtime_item
SET status = 'error',
    updated_at = $updatedAt,
    last_error_message = $errorMessage
WHERE batch_id = $batchId
  AND status = 'requested';
""";
                itemCommand.Parameters.AddWithValue("$batchId", batchId);
                itemCommand.Parameters.AddWithValue("$updatedAt", now);
                itemCommand.Parameters.AddWithValue("$errorMessage", (errorMessage ?? string.Empty).Trim());
                itemCommand.ExecuteNonQuery();
            }

            transaction.Commit();
            return 0;
        });
    }

    /// <summary>
    /// Updates every active session row, or none when no session is active. It runs as a single
    /// statement without a transaction. Null arguments are stored as empty strings after trimming.
    /// </summary>
    public void UpdateSessionConnectionState(string? connectedState, string? lastStatusCode)
    {
        this.ExecuteWithConnection(connection =>
        {
            using var command = connection.CreateCommand();
            command.CommandText = """
UPDATE laser_runtime_session
SET connected_state = $connectedState,
    last_status_code = $lastStatusCode,
    updated_at = $updatedAt
WHERE is_active = 1;
""";
            command.Parameters.AddWithValue("$connectedState", (connectedState ?? string.Empty).Trim());
            command.Parameters.AddWithValue("$lastStatusCode", (lastStatusCode ?? string.Empty).Trim());
            command.Parameters.AddWithValue("$updatedAt", KstTime.NowIsoString());
            command.ExecuteNonQuery();
            return 0;
        });
    }

    /// <summary>
    /// CREATE TABLE IF NOT EXISTS keeps existing data on later starts, but it does not change a
    /// table that already exists with other columns. No foreign keys are declared, so only this
    /// class keeps the session, batch and item ids consistent.
    /// </summary>
    private void EnsureDatabase()
    {
        using var connection = this.OpenConnection();
        using var createSessionTable = connection.CreateCommand();
        createSessionTable.CommandText = """
CREATE TABLE IF NOT EXISTS laser_runtime_session (
    session_id INTEGER PRIMARY KEY AUTOINCREMENT,
    route_key TEXT NOT NULL DEFAULT '',
    target_transport TEXT NOT NULL DEFAULT '',
    target_client_key TEXT NOT NULL DEFAULT '',
    transport_detail TEXT NOT NULL DEFAULT '',
    serial_head TEXT NOT NULL DEFAULT '',
    start_no INTEGER NOT NULL DEFAULT 0,
    next_start_no INTEGER NOT NULL DEFAULT 0,
    digits INTEGER NOT NULL DEFAULT 0,
    create_count INTEGER NOT NULL DEFAULT 1,
    obj_name TEXT NOT NULL DEFAULT '',
    obj_names_json TEXT NOT NULL DEFAULT '[]',
    resolved_object_names_json TEXT NOT NULL DEFAULT '[]',
    file_name TEXT NOT NULL DEFAULT '',
    status TEXT NOT NULL DEFAULT '',
    last_marking_mode TEXT NOT NULL DEFAULT '',
    connected_state TEXT NOT NULL DEFAULT '',
    last_status_code TEXT NOT NULL DEFAULT '',
    last_batch_id INTEGER NOT NULL DEFAULT 0,
    last_marked_serial_values_json TEXT NOT NULL DEFAULT '[]',
    is_active INTEGER NOT NULL DEFAULT 1,
    ready_at TEXT NOT NULL DEFAULT '',
    updated_at TEXT NOT NULL DEFAULT ''
);
""";
        createSessionTable.ExecuteNonQuery();

        using var createBatchTable = connection.CreateCommand();
        createBatchTable.CommandText = """
CREATE TABLE IF NOT EXISTS laser_runtime_batch (
    batch_id INTEGER PRIMARY KEY AUTOINCREMENT,
    session_id INTEGER NOT NULL,
    route_key TEXT NOT NULL DEFAULT '',
    target_transport TEXT NOT NULL DEFAULT '',
    target_client_key TEXT NOT NULL DEFAULT '',
    transport_detail TEXT NOT NULL DEFAULT '',
    batch_start_no INTEGER NOT NULL DEFAULT 0,
    batch_end_no INTEGER NOT NULL DEFAULT 0,
    item_count INTEGER NOT NULL DEFAULT 0,
    marking_mode TEXT NOT NULL DEFAULT '',
    status TEXT NOT NULL DEFAULT '',
    sync_state TEXT NOT NULL DEFAULT '',
    started_at TEXT NOT NULL DEFAULT '',
    completed_at TEXT NOT NULL DEFAULT '',
    stopped_at TEXT NOT NULL DEFAULT '',
    updated_at TEXT NOT NULL DEFAULT ''
);
""";
        createBatchTable.ExecuteNonQuery();

        using var createItemTable = connection.CreateCommand();
        createItemTable.CommandText = """
CREATE TABLE IF NOT EXISTS laser_runtime_item (
    item_id INTEGER PRIMARY KEY AUTOINCREMENT,
    batch_id INTEGER NOT NULL,
    session_id INTEGER NOT NULL,
    serial_no INTEGER NOT NULL DEFAULT 0,
    serial_value TEXT NOT NULL DEFAULT '',
    object_names_json TEXT NOT NULL DEFAULT '[]',
    status TEXT NOT NULL DEFAULT '',
    sync_state TEXT NOT NULL DEFAULT '',
    confirmed_at TEXT NOT NULL DEFAULT '',
    updated_at TEXT NOT NULL DEFAULT '',
    last_error_message TEXT NOT NULL DEFAULT ''
);
""";
        createItemTable.ExecuteNonQuery();
    }

    /// <summary>
    /// With CreateCount 0 or 1 every item gets ObjNames unchanged. Otherwise each name gets a
    /// 1-based index suffix: ObjNames ["A","B"] at index 1 give ["A_2","B_2"]. The suffix follows
    /// the item index, not CreateCount, so index 4 gives _5 even when CreateCount is 3.
    /// </summary>
    private static string[] ResolveObjectNamesForItem(LaserReadyRuntimeContext context, int index)
    {
        if (context.CreateCount <= 1)
        {
            return context.ObjNames;
        }

        return context.ObjNames.Select(name => $"{name}_{index + 1}").ToArray();
    }

    /// <summary>
    /// Null or whitespace input, JSON null and any deserialization exception all give an empty
    /// array, so reading a session never fails on a bad JSON column.
    /// </summary>
    private static string[] DeserializeStringArray(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return Array.Empty<string>();
        }

        try
        {
            return JsonSerializer.Deserialize<string[]>(json) ?? Array.Empty<string>();
        }
        catch
        {
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// Binds every session column except session_id and is_active. The INSERT and UPDATE texts
    /// share it, so parameter names must match both. The arrays are stored as JSON and read back
    /// through DeserializeStringArray.
    /// </summary>
    private static void BindSessionParameters(SqliteCommand command, LaserReadyRuntimeContext context)
    {
        command.Parameters.AddWithValue("$routeKey", context.RouteKey);
        command.Parameters.AddWithValue("$targetTransport", context.TargetTransport);
        command.Parameters.AddWithValue("$targetClientKey", context.TargetClientKey);
        command.Parameters.AddWithValue("$transportDetail", context.TransportDetail);
        command.Parameters.AddWithValue("$serialHead", context.SerialHead);
        command.Parameters.AddWithValue("$startNo", context.StartNo);
        command.Parameters.AddWithValue("$nextStartNo", context.NextStartNo);
        command.Parameters.AddWithValue("$digits", context.Digits);
        command.Parameters.AddWithValue("$createCount", context.CreateCount);
        command.Parameters.AddWithValue("$objName", context.ObjName);
        command.Parameters.AddWithValue("$objNamesJson", JsonSerializer.Serialize(context.ObjNames));
        command.Parameters.AddWithValue("$resolvedObjectNamesJson", JsonSerializer.Serialize(context.ResolvedObjectNames));
        command.Parameters.AddWithValue("$fileName", context.FileName);
        command.Parameters.AddWithValue("$status", context.Status);
        command.Parameters.AddWithValue("$lastMarkingMode", context.LastMarkingMode);
        command.Parameters.AddWithValue("$connectedState", context.ConnectedState);
        command.Parameters.AddWithValue("$lastStatusCode", context.LastStatusCode);
        command.Parameters.AddWithValue("$lastBatchId", context.LastBatchId);
        command.Parameters.AddWithValue("$lastMarkedSerialValuesJson", JsonSerializer.Serialize(context.LastMarkedSerialValues));
        command.Parameters.AddWithValue("$readyAt", context.ReadyAtUtc);
        command.Parameters.AddWithValue("$updatedAt", context.UpdatedAtUtc);
    }

    /// <summary>
    /// COUNT(1) always returns one row, so the scalar is never null; any count above zero means the
    /// row exists.
    /// </summary>
    private static bool SessionExists(SqliteConnection connection, SqliteTransaction transaction, long sessionId)
    {
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = """
SELECT COUNT(1)
FROM laser_runtime_session
WHERE session_id = $sessionId;
""";
        command.Parameters.AddWithValue("$sessionId", sessionId);
        return Convert.ToInt32(command.ExecuteScalar()) > 0;
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it; Open throws when the file
    /// cannot be opened or created.
    /// </summary>
    private SqliteConnection OpenConnection()
    {
        var connection = new SqliteConnection(this.connectionString);
        connection.Open();
        return connection;
    }

    /// <summary>
    /// The connection is disposed when action returns or throws. Because of the Func signature, the
    /// void methods above return a dummy 0.
    /// </summary>
    private T ExecuteWithConnection<T>(Func<SqliteConnection, T> action)
    {
        using var connection = this.OpenConnection();
        return action(connection);
    }
}
