namespace Mirah.Core.Models;

/// <summary>
/// One file operation to mirror from the source to the destination.
/// </summary>
public class SyncOperation
{
    /// <summary>Gets or sets the id in the pending queue; 0 while the operation is not queued.</summary>
    public int Id { get; set; }

    /// <summary>Gets or sets the kind of operation.</summary>
    public SyncOperationType Type { get; set; }

    /// <summary>Gets or sets the path of the file in the source.</summary>
    public string SourcePath { get; set; } = string.Empty;

    /// <summary>Gets or sets the path of the file in the destination.</summary>
    public string? DestinationPath { get; set; }

    /// <summary>Gets or sets the former source path of a renamed file.</summary>
    public string? OldPath { get; set; }

    /// <summary>Gets or sets the status.</summary>
    public SyncOperationStatus Status { get; set; }

    /// <summary>Gets or sets when the operation succeeded (UTC).</summary>
    public DateTime? CompletedAt { get; set; }

    /// <summary>Gets or sets the reason of the last failure.</summary>
    public string? ErrorMessage { get; set; }

    /// <summary>Gets or sets the size of the file in bytes.</summary>
    public long FileSize { get; set; }

    /// <summary>Gets or sets the SHA-256 hash of the copied content.</summary>
    public string? Hash { get; set; }

    /// <summary>Gets or sets how often the operation has failed.</summary>
    public int RetryCount { get; set; }

    /// <summary>
    /// Creates an operation that copies a new file.
    /// </summary>
    /// <param name="path">The source file path.</param>
    public static SyncOperation CreateCopy(string path) =>
        new() { Type = SyncOperationType.Copy, SourcePath = path };

    /// <summary>
    /// Creates an operation that updates a file already in the destination.
    /// </summary>
    /// <param name="path">The source file path.</param>
    public static SyncOperation CreateUpdate(string path) =>
        new() { Type = SyncOperationType.Update, SourcePath = path };
}

/// <summary>
/// Kinds of sync operation.
/// </summary>
public enum SyncOperationType
{
    Copy,
    Update,
    Delete,
    Rename
}

/// <summary>
/// States of a sync operation.
/// </summary>
public enum SyncOperationStatus
{
    Pending,
    InProgress,
    Success,
    Failed,
    Skipped
}

/// <summary>
/// Why an item was moved to the trash; each type has its own trash folder.
/// </summary>
public enum TrashType
{
    SourceDeleted,
    Orphaned
}
