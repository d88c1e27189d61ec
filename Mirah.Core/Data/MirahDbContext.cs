using System.Globalization;
using Microsoft.Data.Sqlite;
using Mirah.Core.Models;

namespace Mirah.Core.Data;

/// <summary>
/// The program's SQLite database: mirror pairs, sync history and the retry queue. Every call takes a lock, so
/// operations running at once on several threads can share one instance.
/// </summary>
public class MirahDbContext
{
    private readonly string _connectionString;
    private readonly object _lock = new();

    /// <summary>
    /// Opens the database file, creating it and its tables when they are missing.
    /// </summary>
    /// <param name="databasePath">The path of the database file.</param>
    public MirahDbContext(string databasePath)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
        Execute("""
            CREATE TABLE IF NOT EXISTS sync_history (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                timestamp TEXT NOT NULL,
                operation_type TEXT NOT NULL,
                source_path TEXT NOT NULL,
                destination_path TEXT,
                status TEXT NOT NULL,
                file_size INTEGER NOT NULL,
                hash TEXT,
                error_message TEXT);
            CREATE TABLE IF NOT EXISTS pending_operations (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                operation_type TEXT NOT NULL,
                source_path TEXT NOT NULL,
                destination_path TEXT,
                old_path TEXT,
                retry_count INTEGER NOT NULL,
                error_message TEXT);
            CREATE TABLE IF NOT EXISTS mirror_pairs (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                source_path TEXT NOT NULL,
                destination_path TEXT NOT NULL,
                git_auto_sync INTEGER NOT NULL);
            """);
    }

    /// <summary>
    /// Reads the stored mirror pairs in the order they were added.
    /// </summary>
    public List<MirrorPair> GetPairs()
    {
        return Query("SELECT id, source_path, destination_path, git_auto_sync FROM mirror_pairs ORDER BY id",
            reader => new MirrorPair
            {
                Id = reader.GetInt32(0),
                SourcePath = reader.GetString(1),
                DestinationPath = reader.GetString(2),
                GitAutoSync = reader.GetBoolean(3)
            });
    }

    /// <summary>
    /// Stores a new mirror pair and gives it its id.
    /// </summary>
    /// <param name="pair">The pair.</param>
    public void AddPair(MirrorPair pair)
    {
        pair.Id = Query("""
            INSERT INTO mirror_pairs (source_path, destination_path, git_auto_sync)
            VALUES ($source, $destination, $git) RETURNING id
            """,
            reader => reader.GetInt32(0),
            ("$source", pair.SourcePath),
            ("$destination", pair.DestinationPath),
            ("$git", pair.GitAutoSync))[0];
    }

    /// <summary>
    /// Saves a stored mirror pair.
    /// </summary>
    /// <param name="pair">The pair.</param>
    public void UpdatePair(MirrorPair pair)
    {
        Execute("UPDATE mirror_pairs SET source_path = $source, destination_path = $destination, git_auto_sync = $git WHERE id = $id",
            ("$source", pair.SourcePath),
            ("$destination", pair.DestinationPath),
            ("$git", pair.GitAutoSync),
            ("$id", pair.Id));
    }

    /// <summary>
    /// Deletes a stored mirror pair.
    /// </summary>
    /// <param name="id">The pair id.</param>
    public void RemovePair(int id)
    {
        Execute("DELETE FROM mirror_pairs WHERE id = $id", ("$id", id));
    }

    /// <summary>
    /// Adds a row to the sync history.
    /// </summary>
    /// <param name="entry">The history row.</param>
    public void AddHistoryEntry(SyncHistoryEntry entry)
    {
        Execute("""
            INSERT INTO sync_history (timestamp, operation_type, source_path, destination_path, status, file_size, hash, error_message)
            VALUES ($timestamp, $type, $source, $destination, $status, $size, $hash, $error)
            """,
            ("$timestamp", entry.Timestamp.ToString("O", CultureInfo.InvariantCulture)),
            ("$type", entry.OperationType.ToString()),
            ("$source", entry.SourcePath),
            ("$destination", entry.DestinationPath),
            ("$status", entry.Status),
            ("$size", entry.FileSize),
            ("$hash", entry.Hash),
            ("$error", entry.ErrorMessage));
    }

    /// <summary>
    /// Reads the most recent history rows, newest first.
    /// </summary>
    /// <param name="limit">How many rows at most.</param>
    /// <param name="offset">How many of the newest rows to pass over.</param>
    public List<SyncHistoryEntry> GetRecentHistory(int limit, int offset)
    {
        return Query("""
            SELECT timestamp, operation_type, source_path, destination_path, status, file_size, hash, error_message
            FROM sync_history ORDER BY id DESC LIMIT $limit OFFSET $offset
            """,
            reader => new SyncHistoryEntry
            {
                Timestamp = DateTime.Parse(reader.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                OperationType = Enum.Parse<SyncOperationType>(reader.GetString(1)),
                SourcePath = reader.GetString(2),
                DestinationPath = reader.IsDBNull(3) ? null : reader.GetString(3),
                Status = reader.GetString(4),
                FileSize = reader.GetInt64(5),
                Hash = reader.IsDBNull(6) ? null : reader.GetString(6),
                ErrorMessage = reader.IsDBNull(7) ? null : reader.GetString(7)
            },
            ("$limit", limit),
            ("$offset", offset));
    }

    /// <summary>
    /// Puts an operation in the retry queue. An operation without an id is inserted and given
    /// one; for one already queued, its retry count and error are stored.
    /// </summary>
    /// <param name="operation">The failed operation.</param>
    public void AddPendingOperation(SyncOperation operation)
    {
        if (operation.Id > 0)
        {
            Execute("UPDATE pending_operations SET retry_count = $retries, error_message = $error WHERE id = $id",
                ("$retries", operation.RetryCount),
                ("$error", operation.ErrorMessage),
                ("$id", operation.Id));
            return;
        }

        operation.Id = Query("""
            INSERT INTO pending_operations (operation_type, source_path, destination_path, old_path, retry_count, error_message)
            VALUES ($type, $source, $destination, $old, $retries, $error) RETURNING id
            """,
            reader => reader.GetInt32(0),
            ("$type", operation.Type.ToString()),
            ("$source", operation.SourcePath),
            ("$destination", operation.DestinationPath),
            ("$old", operation.OldPath),
            ("$retries", operation.RetryCount),
            ("$error", operation.ErrorMessage))[0];
    }

    /// <summary>
    /// Removes an operation from the retry queue.
    /// </summary>
    /// <param name="id">The operation id.</param>
    public void RemovePendingOperation(int id)
    {
        Execute("DELETE FROM pending_operations WHERE id = $id", ("$id", id));
    }

    /// <summary>
    /// Reads the retry queue, oldest first.
    /// </summary>
    public List<SyncOperation> GetPendingOperations()
    {
        return Query("""
            SELECT id, operation_type, source_path, destination_path, old_path, retry_count, error_message
            FROM pending_operations ORDER BY id
            """,
            reader => new SyncOperation
            {
                Id = reader.GetInt32(0),
                Type = Enum.Parse<SyncOperationType>(reader.GetString(1)),
                SourcePath = reader.GetString(2),
                DestinationPath = reader.IsDBNull(3) ? null : reader.GetString(3),
                OldPath = reader.IsDBNull(4) ? null : reader.GetString(4),
                RetryCount = reader.GetInt32(5),
                ErrorMessage = reader.IsDBNull(6) ? null : reader.GetString(6)
            });
    }

    private void Execute(string sql, params (string Name, object? Value)[] parameters)
    {
        lock (_lock)
        {
            using var connection = Open();
            using var command = CreateCommand(connection, sql, parameters);
            command.ExecuteNonQuery();
        }
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> read, params (string Name, object? Value)[] parameters)
    {
        lock (_lock)
        {
            using var connection = Open();
            using var command = CreateCommand(connection, sql, parameters);
            using var reader = command.ExecuteReader();
            var rows = new List<T>();
            while (reader.Read())
            {
                rows.Add(read(reader));
            }
            return rows;
        }
    }

    private SqliteConnection Open()
    {
        var connection = new SqliteConnection(_connectionString);
        connection.Open();
        return connection;
    }

    private static SqliteCommand CreateCommand(SqliteConnection connection, string sql, (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }
        return command;
    }
}
