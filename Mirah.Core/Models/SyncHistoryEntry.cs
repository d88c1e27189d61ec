namespace Mirah.Core.Models;

/// <summary>
/// One row of the sync history.
/// </summary>
public class SyncHistoryEntry
{
    /// <summary>Gets or sets when the operation was recorded (UTC).</summary>
    public DateTime Timestamp { get; set; }

    /// <summary>Gets or sets the operation type.</summary>
    public SyncOperationType OperationType { get; set; }

    /// <summary>Gets or sets the source path.</summary>
    public string SourcePath { get; set; } = string.Empty;

    /// <summary>Gets or sets the destination path.</summary>
    public string? DestinationPath { get; set; }

    /// <summary>Gets or sets the status as lower-case text, such as "success" or "failed".</summary>
    public string Status { get; set; } = string.Empty;

    /// <summary>Gets or sets the file size in bytes.</summary>
    public long FileSize { get; set; }

    /// <summary>Gets or sets the SHA-256 hash.</summary>
    public string? Hash { get; set; }

    /// <summary>Gets or sets the error message.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>
    /// Creates a history row from an operation.
    /// </summary>
    /// <param name="operation">The operation.</param>
    public static SyncHistoryEntry FromOperation(SyncOperation operation) => new()
    {
        Timestamp = operation.CompletedAt ?? DateTime.UtcNow,
        OperationType = operation.Type,
        SourcePath = operation.SourcePath,
        DestinationPath = operation.DestinationPath,
        Status = operation.Status.ToString().ToLowerInvariant(),
        FileSize = operation.FileSize,
        Hash = operation.Hash,
        ErrorMessage = operation.ErrorMessage
    };
}
