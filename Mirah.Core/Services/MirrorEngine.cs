using System.Collections.Concurrent;
using Mirah.Core.Data;
using Mirah.Core.Diagnostics;
using Mirah.Core.Models;
using Serilog;

namespace Mirah.Core.Services;

/// <summary>
/// Engine responsible for mirroring file operations from source to destination.
/// </summary>
public class MirrorEngine
{
    private readonly MirahDbContext _database;
    private readonly SkipRulesEngine _skipRulesEngine;
    private readonly TrashManager _trashManager;
    private readonly ConcurrentQueue<SyncOperation> _operationQueue = new();
    private readonly SemaphoreSlim _processingLock = new(1, 1);
    private string _sourcePath = string.Empty;
    private string _destinationPath = string.Empty;
    private bool _isProcessing;
    private int _activeOperations;

    private const int MaxRetries = 5;
    private const int BufferSize = 81920; // 80KB

    /// <summary>
    /// Event raised when a sync operation progress changes.
    /// </summary>
    public event EventHandler<SyncProgressEventArgs>? ProgressChanged;

    /// <summary>
    /// Event raised when a sync operation completes.
    /// </summary>
    public event EventHandler<SyncOperation>? OperationCompleted;

    /// <summary>
    /// Event raised when an error occurs.
    /// </summary>
    public event EventHandler<string>? Error;

    /// <summary>
    /// Event raised when a file is successfully synced (copied/updated).
    /// </summary>
    public event EventHandler<string>? FileSynced;

    /// <summary>
    /// Gets whether the engine is currently processing operations.
    /// </summary>
    public bool IsProcessing => _isProcessing;

    /// <summary>
    /// Gets the number of operations in the queue.
    /// </summary>
    public int QueuedOperations => _operationQueue.Count;

    /// <summary>
    /// Gets the number of active operations.
    /// </summary>
    public int ActiveOperations => _activeOperations;

    /// <summary>
    /// Gets the source folder path.
    /// </summary>
    public string SourcePath => _sourcePath;

    /// <summary>
    /// Gets the destination folder path.
    /// </summary>
    public string DestinationPath => _destinationPath;

    public MirrorEngine(MirahDbContext database, SkipRulesEngine skipRulesEngine, TrashManager trashManager)
    {
        _database = database;
        _skipRulesEngine = skipRulesEngine;
        _trashManager = trashManager;
    }

    /// <summary>
    /// Configures the mirror engine with source and destination paths.
    /// </summary>
    /// <param name="sourcePath">The source folder path.</param>
    /// <param name="destinationPath">The destination folder path.</param>
    /// <param name="includeSourceFolder">Whether to create a subfolder with the source folder name in destination.</param>
    public void Configure(string sourcePath, string destinationPath, bool includeSourceFolder = true)
    {
        // Trailing separators are trimmed first because Path.GetFileName returns an empty string
        // for a path ending in a separator. For example, a source of "C:\Data\" with a destination
        // of "D:\Backup" gives "D:\Backup\Data".
        _sourcePath = sourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        
        // Extract the source folder name and append it to destination
        if (includeSourceFolder)
        {
            var sourceFolderName = Path.GetFileName(_sourcePath);
            _destinationPath = Path.Combine(
                destinationPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                sourceFolderName);
        }
        else
        {
            _destinationPath = destinationPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        
        // The trash area follows the final destination, including the appended source folder name,
        // so it must be set after _destinationPath is settled.
        _trashManager.Configure(_destinationPath);

        Log.Information("MirrorEngine configured: {Source} -> {Destination}", _sourcePath, _destinationPath);
        
        var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
        // The check is a prefix match on the raw string, so a sibling folder whose name starts
        // with the app folder's name also triggers the warning; it only logs and never stops
        // configuration.
        if (_destinationPath.StartsWith(appDir, StringComparison.OrdinalIgnoreCase))
        {
            Log.Warning("Destination path is under app base directory: {Destination}", _destinationPath);
        }
    }

    /// <summary>
    /// Processes a sync operation immediately.
    /// </summary>
    /// <param name="operation">The operation to process.</param>
    public async Task ProcessOperationAsync(SyncOperation operation)
    {
        // Skip if matches any skip rule
        var relativePath = GetRelativePath(operation.SourcePath);
        // Skip rules see the path relative to the source root, and a skipped operation is still
        // written to history even though nothing is copied.
        if (_skipRulesEngine.ShouldSkip(relativePath, _sourcePath))
        {
            Log.Debug("Skipping {FilePath} due to skip rules", operation.SourcePath);
            operation.Status = SyncOperationStatus.Skipped;
            RecordHistory(operation);
            return;
        }

        // DestinationPath is always recomputed from the current source and destination roots,
        // overwriting any value already on the operation.
        operation.DestinationPath = GetDestinationPath(operation.SourcePath);
        await ExecuteOperationAsync(operation);
    }

    /// <summary>
    /// Executes a sync operation.
    /// </summary>
    /// <param name="operation">The operation to execute.</param>
    private async Task ExecuteOperationAsync(SyncOperation operation)
    {
        // The counter is changed with Interlocked because several operations can run at once;
        // _isProcessing is then derived from it in the finally block.
        Interlocked.Increment(ref _activeOperations);
        _isProcessing = true;

        try
        {
            operation.Status = SyncOperationStatus.InProgress;
            ProgressChanged?.Invoke(this, new SyncProgressEventArgs(operation, 0));

            // Unknown operation types count as a failure and so enter the retry path.
            var success = operation.Type switch
            {
                SyncOperationType.Copy => await CopyFileAsync(operation),
                SyncOperationType.Update => await UpdateFileAsync(operation),
                SyncOperationType.Delete => await DeleteFileAsync(operation),
                SyncOperationType.Rename => await RenameFileAsync(operation),
                _ => false
            };

            if (success)
            {
                operation.Status = SyncOperationStatus.Success;
                operation.CompletedAt = DateTime.UtcNow;
                
                // Remove from pending if it was there
                if (operation.Id > 0)
                {
                    _database.RemovePendingOperation(operation.Id);
                }
                
                // Fire FileSynced event for Copy and Update operations
                if (operation.DestinationPath != null && 
                    (operation.Type == SyncOperationType.Copy || operation.Type == SyncOperationType.Update))
                {
                    FileSynced?.Invoke(this, operation.DestinationPath);
                }
                
                Log.Information("Sync completed: {Operation} {FilePath}", operation.Type, operation.SourcePath);
            }
            else
            {
                HandleFailedOperation(operation);
            }

            RecordHistory(operation);
            OperationCompleted?.Invoke(this, operation);
            ProgressChanged?.Invoke(this, new SyncProgressEventArgs(operation, 100));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error executing sync operation for {FilePath}", operation.SourcePath);
            operation.Status = SyncOperationStatus.Failed;
            operation.ErrorMessage = ex.Message;
            HandleFailedOperation(operation);
        }
        finally
        {
            Interlocked.Decrement(ref _activeOperations);
            // Recomputed from the shared counter so that one finishing operation does not clear
            // the flag while others are still running.
            _isProcessing = _activeOperations > 0;
        }
    }

    /// <summary>
    /// Copies a file from source to destination.
    /// </summary>
    /// <param name="operation">The operation.</param>
    /// <returns>True if successful.</returns>
    private async Task<bool> CopyFileAsync(SyncOperation operation)
    {
        try
        {
            // A source that vanished between queuing and execution returns false, which sends the
            // operation into the retry path.
            if (!File.Exists(operation.SourcePath))
            {
                operation.ErrorMessage = "Source file no longer exists";
                return false;
            }

            // Ensure destination directory exists
            var destDir = Path.GetDirectoryName(operation.DestinationPath);
            if (!string.IsNullOrEmpty(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            // Get file size for history
            var sourceInfo = new FileInfo(operation.SourcePath);
            operation.FileSize = sourceInfo.Length;

            // Copy with FileShare.Read so other readers of the source are not blocked
            await using var sourceStream = new FileStream(
                operation.SourcePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                BufferSize,
                FileOptions.Asynchronous | FileOptions.SequentialScan);

            // FileMode.Create truncates an existing destination, so an update overwrites in place;
            // WriteThrough makes writes go to the disk instead of staying in the cache.
            await using var destStream = new FileStream(
                operation.DestinationPath,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                BufferSize,
                FileOptions.Asynchronous | FileOptions.WriteThrough);

            await sourceStream.CopyToAsync(destStream);
            // The destination is closed before it is verified, since FileShare.None keeps every
            // other reader out while it is open.
            await destStream.DisposeAsync();

            // Calculate hash for verification
            operation.Hash = await HashService.ComputeFileHashAsync(operation.SourcePath);
            var destHashMatches = await HashService.VerifyFileHashAsync(operation.DestinationPath, operation.Hash);
            if (!destHashMatches)
            {
                operation.ErrorMessage = "Hash verification failed";
                // A copy that fails verification is removed so that no mismatched file stays in
                // the destination.
                File.Delete(operation.DestinationPath);
                return false;
            }

            // Preserve timestamps
            var destInfo = new FileInfo(operation.DestinationPath);
            destInfo.CreationTimeUtc = sourceInfo.CreationTimeUtc;
            destInfo.LastWriteTimeUtc = sourceInfo.LastWriteTimeUtc;

            return true;
        }
        catch (IOException ex) when (IsFileLocked(ex))
        {
            operation.ErrorMessage = "File is locked by another process";
            return false;
        }
        catch (Exception ex)
        {
            operation.ErrorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Updates an existing file in the destination.
    /// </summary>
    /// <param name="operation">The operation.</param>
    /// <returns>True if successful.</returns>
    private async Task<bool> UpdateFileAsync(SyncOperation operation)
    {
        try
        {
            if (!File.Exists(operation.SourcePath))
            {
                operation.ErrorMessage = "Source file no longer exists";
                return false;
            }

            // Check if file has changed
            var needsUpdate = true;
            // Without an existing destination the update always falls through to a full copy.
            if (File.Exists(operation.DestinationPath))
            {
                needsUpdate = !await HashService.FilesAreIdenticalAsync(
                    operation.SourcePath,
                    operation.DestinationPath);
            }

            // Identical content counts as success, so the operation is not retried and no bytes
            // are written.
            if (!needsUpdate)
            {
                Log.Debug("Files are identical, skipping update: {FilePath}", operation.SourcePath);
                operation.Status = SyncOperationStatus.Skipped;
                return true;
            }

            // Same as copy operation
            return await CopyFileAsync(operation);
        }
        catch (Exception ex)
        {
            operation.ErrorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Deletes a file from destination (moves to trash).
    /// </summary>
    /// <param name="operation">The operation.</param>
    /// <returns>True if successful.</returns>
    private Task<bool> DeleteFileAsync(SyncOperation operation)
    {
        try
        {
            // Always delete from destination, regardless of source state
            // This handles cases where source already deleted but destination remains
            if (operation.DestinationPath == null)
            {
                operation.DestinationPath = GetDestinationPath(operation.SourcePath);
            }

            // A destination that is already gone counts as success, which makes repeated deletes
            // harmless to retry.
            if (!File.Exists(operation.DestinationPath))
            {
                return Task.FromResult(true); // Already gone
            }

            // Get file size before moving
            var destInfo = new FileInfo(operation.DestinationPath);
            operation.FileSize = destInfo.Length;

            // The destination file is moved to the trash area rather than deleted, so the size is
            // read before the move while the file is still at this path.
            _trashManager.MoveToTrash(operation.DestinationPath, operation.SourcePath, TrashType.SourceDeleted);
            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            operation.ErrorMessage = ex.Message;
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Renames/moves a file in destination.
    /// </summary>
    /// <param name="operation">The operation.</param>
    /// <returns>True if successful.</returns>
    private Task<bool> RenameFileAsync(SyncOperation operation)
    {
        try
        {
            if (operation.OldPath == null)
            {
                operation.ErrorMessage = "Old path not specified for rename operation";
                return Task.FromResult(false);
            }

            var destOldPath = GetDestinationPath(operation.OldPath);
            var destNewPath = GetDestinationPath(operation.SourcePath);

            // When the old file was never mirrored, the rename turns into a copy of the new source
            // path; the operation type is changed to Copy so history records what actually
            // happened.
            if (!File.Exists(destOldPath))
            {
                // File doesn't exist in destination, try copying from source
                if (File.Exists(operation.SourcePath))
                {
                    operation.Type = SyncOperationType.Copy;
                    operation.DestinationPath = destNewPath;
                    return CopyFileAsync(operation);
                }
                // Neither the old destination nor the new source exists, so there is nothing to
                // mirror and the operation succeeds.
                return Task.FromResult(true); // Nothing to do
            }

            // Ensure destination directory exists
            var destDir = Path.GetDirectoryName(destNewPath);
            if (!string.IsNullOrEmpty(destDir))
            {
                Directory.CreateDirectory(destDir);
            }

            // Passing true overwrites any file already at the new destination path.
            File.Move(destOldPath, destNewPath, true);
            operation.DestinationPath = destNewPath;

            // Clean up empty directories quietly
            CleanupEmptyDirectories(Path.GetDirectoryName(destOldPath));

            return Task.FromResult(true);
        }
        catch (Exception ex)
        {
            operation.ErrorMessage = ex.Message;
            return Task.FromResult(false);
        }
    }

    /// <summary>
    /// Handles a failed operation with retry logic.
    /// </summary>
    /// <param name="operation">The failed operation.</param>
    private void HandleFailedOperation(SyncOperation operation)
    {
        // The count grows before the check, so with MaxRetries of 5 an operation is queued again
        // after failures 1 to 4 and marked permanently failed on the fifth.
        operation.RetryCount++;

        if (operation.RetryCount < MaxRetries)
        {
            // Re-queue for retry
            _database.AddPendingOperation(operation);
            Log.Warning("Operation failed, queued for retry ({RetryCount}/{MaxRetries}): {FilePath}",
                operation.RetryCount, MaxRetries, operation.SourcePath);
        }
        else
        {
            operation.Status = SyncOperationStatus.Failed;
            if (operation.Id > 0)
            {
                _database.RemovePendingOperation(operation.Id);
            }
            Error?.Invoke(this, $"Operation failed after {MaxRetries} attempts: {operation.SourcePath}");
            Log.Error("Operation permanently failed: {FilePath} - {Error}",
                operation.SourcePath, operation.ErrorMessage);
        }
    }

    /// <summary>
    /// Processes all pending operations in the queue.
    /// </summary>
    public async Task ProcessPendingOperationsAsync()
    {
        // A zero timeout makes a second caller return at once instead of waiting, so the pending
        // list is never processed twice in parallel.
        if (!await _processingLock.WaitAsync(0))
        {
            return; // Already processing
        }

        try
        {
            var pending = _database.GetPendingOperations();
            foreach (var operation in pending)
            {
                // Each pending operation waits half a second first, so 20 pending items add at
                // least 10 seconds to a pass.
                await Task.Delay(500); // Small delay between operations
                await ExecuteOperationAsync(operation);
            }
        }
        finally
        {
            _processingLock.Release();
        }
    }

    /// <summary>
    /// Finds orphaned files and folders in the destination (files that no longer exist in source).
    /// </summary>
    /// <returns>List of orphaned files and folders with their info.</returns>
    public List<OrphanedFile> FindOrphanedFiles()
    {
        // Lists candidates only; nothing is moved or deleted here.
        var orphaned = new List<OrphanedFile>();

        if (!Directory.Exists(_destinationPath))
        {
            return orphaned;
        }

        // Check files
        var destFiles = Directory.GetFiles(_destinationPath, "*", SearchOption.AllDirectories)
            .Where(f => !f.Contains(".mirah-trash"))
            .ToList();

        foreach (var destFile in destFiles)
        {
            // The relative path is cut from the full path by length, which relies on every listed
            // file starting with _destinationPath.
            var relativePath = destFile.Substring(_destinationPath.Length).TrimStart(Path.DirectorySeparatorChar);
            var sourceFile = Path.Combine(_sourcePath, relativePath);

            if (!File.Exists(sourceFile))
            {
                var info = new FileInfo(destFile);
                orphaned.Add(new OrphanedFile
                {
                    FullPath = destFile,
                    RelativePath = relativePath,
                    Size = info.Length,
                    ModifiedAt = info.LastWriteTime,
                    IsFolder = false
                });
            }
        }

        // Check folders
        var destFolders = Directory.GetDirectories(_destinationPath, "*", SearchOption.AllDirectories)
            .Where(f => !f.Contains(".mirah-trash"))
            .ToList();

        foreach (var destFolder in destFolders)
        {
            var relativePath = destFolder.Substring(_destinationPath.Length).TrimStart(Path.DirectorySeparatorChar);
            var sourceFolder = Path.Combine(_sourcePath, relativePath);

            if (!Directory.Exists(sourceFolder))
            {
                var info = new DirectoryInfo(destFolder);
                orphaned.Add(new OrphanedFile
                {
                    FullPath = destFolder,
                    RelativePath = relativePath + "/",
                    Size = 0,
                    ModifiedAt = info.LastWriteTime,
                    IsFolder = true
                });
            }
        }

        Log.Information("Found {Count} orphaned items in destination", orphaned.Count);
        return orphaned;
    }

    /// <summary>
    /// Deletes an orphaned file by moving it to trash.
    /// </summary>
    /// <param name="path">The file or folder path in destination.</param>
    /// <param name="isFolder">Whether this is a folder.</param>
    public void DeleteOrphanedFile(string path, bool isFolder = false)
    {
        // Paths outside the destination root are ignored without an error.
        if (!path.StartsWith(_destinationPath))
        {
            return; // Only allow deleting within destination
        }

        if (isFolder && Directory.Exists(path))
        {
            var files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);
            // An empty folder has no files to move, so only a marker is left in the trash to
            // record it.
            if (files.Length == 0)
            {
                _trashManager.CreateFolderMarker(path, TrashType.Orphaned);
            }
            else
            {
                foreach (var file in files)
                {
                    // Every file is moved to the trash before the folder is deleted, so file
                    // content is kept while the folder tree itself is removed.
                    _trashManager.MoveToTrash(file, file, TrashType.Orphaned);
                }
            }
            // Recursive delete removes the now empty subfolders left behind after the files were
            // moved.
            Directory.Delete(path, true);
            Log.Information("Deleted orphaned folder: {Path}", path);
        }
        else if (File.Exists(path))
        {
            _trashManager.MoveToTrash(path, path, TrashType.Orphaned);
            Log.Information("Moved orphaned file to trash: {Path}", path);
        }
    }

    /// <summary>
    /// Performs initial mirroring by copying all existing files that differ from the destination.
    /// </summary>
    public async Task PerformInitialSyncAsync(
        IProgress<InitialSyncProgress>? progress = null,
        CancellationToken cancellationToken = default,
        MirroringStartControl? control = null)
    {
        Log.Information("Starting initial sync from {Source} to {Destination}", _sourcePath, _destinationPath);

        var processedFiles = 0;
        var processedBytes = 0L;
        // Totals are not counted ahead of time, so the reported total bytes and total files stay
        // at -1 and ProgressPercent remains 0.
        var totalBytes = -1L;
        var startTime = DateTime.UtcNow;

        // Copy every file from source to destination
        foreach (var file in EnumerateFilesSafe(_sourcePath, cancellationToken))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Pausing is checked both before the comparison and again before the copy, so a pause
            // requested during a long hash takes effect before any bytes are written.
            control?.WaitIfPaused(cancellationToken);

            var fileSize = 0L;
            try
            {
                // A size that cannot be read counts as zero bytes while the file is still
                // processed.
                fileSize = new FileInfo(file).Length;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to read file size: {File}", file);
            }
            var destPath = GetDestinationPath(file);

            // Skip if destination already has the same content (avoids re-work)
            if (File.Exists(destPath))
            {
                // Files that already match are counted as processed without creating an operation,
                // so they leave no history entry.
                var same = await HashService.FilesAreIdenticalAsync(file, destPath, cancellationToken);
                if (same)
                {
                    processedFiles++;
                    processedBytes += fileSize;
                    // Progress is logged once every 1,000 files, for example at 1,000, 2,000 and
                    // 3,000.
                    if (processedFiles % 1000 == 0)
                    {
                        Log.Information("Initial sync progress: processed {Count} files. Last file: {File}", processedFiles, file);
                    }

                    var elapsedSkip = DateTime.UtcNow - startTime;
                    progress?.Report(new InitialSyncProgress(processedFiles, -1, file, processedBytes, totalBytes, elapsedSkip));
                    continue;
                }
            }

            control?.WaitIfPaused(cancellationToken);
            // An existing but different destination becomes an Update, which compares again before
            // copying.
            var operation = File.Exists(destPath)
                ? SyncOperation.CreateUpdate(file)
                : SyncOperation.CreateCopy(file);
            operation.DestinationPath = destPath;

            await ExecuteOperationAsync(operation);
            processedFiles++;
            processedBytes += fileSize;
            if (processedFiles % 1000 == 0)
            {
                Log.Information("Initial sync progress: processed {Count} files. Last file: {File}", processedFiles, file);
            }

            var elapsed = DateTime.UtcNow - startTime;
            progress?.Report(new InitialSyncProgress(processedFiles, -1, file, processedBytes, totalBytes, elapsed));
        }

        Log.Information("Initial sync completed: {Processed} files", processedFiles);
    }

    private void RecordHistory(SyncOperation operation)
    {
        var entry = SyncHistoryEntry.FromOperation(operation);
        _database.AddHistoryEntry(entry);
    }

    private string GetRelativePath(string fullPath)
    {
        if (fullPath.StartsWith(_sourcePath, StringComparison.OrdinalIgnoreCase))
        {
            // The prefix match ignores case, and a path outside the source root is returned
            // unchanged.
            return fullPath.Substring(_sourcePath.Length).TrimStart(Path.DirectorySeparatorChar);
        }
        return fullPath;
    }

    private string GetDestinationPath(string sourcePath)
    {
        var relativePath = GetRelativePath(sourcePath);
        // A path outside the source root is combined with the destination as given; if that path
        // is absolute, Path.Combine returns it unchanged.
        return Path.Combine(_destinationPath, relativePath);
    }

    private static bool IsFileLocked(IOException ex)
    {
        // Only the low 16 bits of HResult are compared, so the check matches the Win32 error code
        // whatever facility and severity bits sit above it.
        var errorCode = ex.HResult & 0xFFFF;
        return errorCode == 32 || errorCode == 33; // ERROR_SHARING_VIOLATION or ERROR_LOCK_VIOLATION
    }

    private static void CleanupEmptyDirectories(string? directory)
    {
        if (string.IsNullOrEmpty(directory))
        {
            return;
        }

        try
        {
            // The loop climbs one parent at a time and stops at the first folder that still has
            // any entry or no longer exists.
            while (Directory.Exists(directory) && 
                   !Directory.EnumerateFileSystemEntries(directory).Any())
            {
                Directory.Delete(directory);
                directory = Path.GetDirectoryName(directory);
            }
        }
        catch
        {
            // Ignore errors when cleaning up
        }
    }
    /// <summary>
    /// Depth-first walk with an explicit stack, so deep trees do not recurse, and a folder that
    /// cannot be read is skipped rather than ending the whole scan.
    /// </summary>
    private IEnumerable<string> EnumerateFilesSafe(string root, CancellationToken cancellationToken)
    {
        var stack = new Stack<string>();
        stack.Push(root);
        
        // List of heavy/dev directories to skip by default to avoid scanning millions of files
        var skipDirNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".git",
            "node_modules",
            "bin",
            "obj",
            ".vs",
            ".idea"
        };

        while (stack.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var currentDir = stack.Pop();

            if (!Directory.Exists(currentDir))
            {
                continue;
            }

            var dirInfo = new DirectoryInfo(currentDir);
            // Reparse points such as junctions and symbolic links are not followed, which keeps
            // the walk from looping or leaving the source tree.
            if ((dirInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                Log.Warning("Skipping reparse point directory: {Dir}", currentDir);
                continue;
            }

            var relativeDir = GetRelativePath(currentDir);
            // The root has an empty relative path, so folder rules are applied only to subfolders.
            if (!string.IsNullOrEmpty(relativeDir))
            {
                // A trailing "/" is added so folder rules can be matched separately from file
                // rules.
                if (_skipRulesEngine.ShouldSkip(relativeDir.TrimEnd('/') + "/", _sourcePath))
                {
                    Log.Debug("Skipping directory due to rules: {Dir}", currentDir);
                    continue;
                }
            }

            // Skip known heavy directories
            if (skipDirNames.Contains(dirInfo.Name))
            {
                Log.Debug("Skipping heavy directory by default: {Dir}", currentDir);
                continue;
            }

            IEnumerable<string> entries;
            try
            {
                entries = Directory.EnumerateFileSystemEntries(currentDir);
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to enumerate directory: {Dir}", currentDir);
                continue;
            }

            var entryCount = 0;
            foreach (var entry in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                entryCount++;
                FileAttributes attributes;
                try
                {
                    attributes = File.GetAttributes(entry);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Failed to read attributes: {Entry}", entry);
                    continue;
                }

                // Subfolders are only pushed here; they are checked against rules and reparse
                // attributes when popped.
                if ((attributes & FileAttributes.Directory) != 0)
                {
                    stack.Push(entry);
                    continue;
                }

                // Check file rules
                var relativeFile = GetRelativePath(entry);
                if (_skipRulesEngine.ShouldSkip(relativeFile, _sourcePath))
                {
                    continue;
                }

                yield return entry;
            }

            // The warning is logged after the folder's entries have been processed; 20,000 entries
            // or fewer produce no warning.
            if (entryCount > 20000)
            {
                Log.Warning("Large directory detected: {Dir} with {Count} entries", currentDir, entryCount);
            }
        }
    }
}

/// <summary>
/// Event arguments for sync progress.
/// </summary>
public class SyncProgressEventArgs : EventArgs
{
    /// <summary>
    /// Gets the operation.
    /// </summary>
    public SyncOperation Operation { get; }

    /// <summary>
    /// Gets the progress percentage (0-100).
    /// </summary>
    public int ProgressPercent { get; }

    public SyncProgressEventArgs(SyncOperation operation, int progressPercent)
    {
        Operation = operation;
        ProgressPercent = progressPercent;
    }
}

/// <summary>
/// Progress information for initial sync.
/// </summary>
public class InitialSyncProgress
{
    /// <summary>Gets the number of files processed.</summary>
    public int ProcessedFiles { get; }

    /// <summary>Gets the total number of files.</summary>
    public int TotalFiles { get; }

    /// <summary>Gets the current file being processed.</summary>
    public string CurrentFile { get; }

    /// <summary>Gets the processed bytes.</summary>
    public long ProcessedBytes { get; }

    /// <summary>Gets the total bytes to process.</summary>
    public long TotalBytes { get; }

    /// <summary>Gets the elapsed sync time.</summary>
    public TimeSpan Elapsed { get; }

    /// <summary>Gets the progress percentage (0-100).</summary>
    public int ProgressPercent => TotalFiles > 0 ? (ProcessedFiles * 100 / TotalFiles) : 0;

    public InitialSyncProgress(
        int processedFiles,
        int totalFiles,
        string currentFile,
        long processedBytes,
        long totalBytes,
        TimeSpan elapsed)
    {
        ProcessedFiles = processedFiles;
        TotalFiles = totalFiles;
        CurrentFile = currentFile;
        ProcessedBytes = processedBytes;
        TotalBytes = totalBytes;
        Elapsed = elapsed;
    }
}

/// <summary>
/// Represents an orphaned file or folder in destination.
/// </summary>
public class OrphanedFile
{
    /// <summary>Gets or sets the full path.</summary>
    public string FullPath { get; set; } = string.Empty;

    /// <summary>Gets or sets the relative path.</summary>
    public string RelativePath { get; set; } = string.Empty;

    /// <summary>Gets or sets the file size.</summary>
    public long Size { get; set; }

    /// <summary>Gets or sets the last modified time.</summary>
    public DateTime ModifiedAt { get; set; }

    /// <summary>Gets or sets whether this is a folder.</summary>
    public bool IsFolder { get; set; }

    /// <summary>Gets the formatted size string.</summary>
    public string FormattedSize
    {
        get
        {
            if (IsFolder)
                return "[Folder]";
            // Binary units are used: 1,536 bytes shows as "1.5 KB" and 1,048,576 bytes as "1.0
            // MB"; larger sizes stay in MB.
            if (Size < 1024) return $"{Size} B";
            if (Size < 1048576) return $"{Size / 1024.0:F1} KB";
            return $"{Size / 1048576.0:F1} MB";
        }
    }
}
