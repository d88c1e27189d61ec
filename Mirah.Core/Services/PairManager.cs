using Mirah.Core.Data;
using Mirah.Core.Diagnostics;
using Mirah.Core.Models;
using Serilog;

namespace Mirah.Core.Services;

/// <summary>
/// Keeps the mirror pairs and runs them: an initial sync, then live mirroring of the source's
/// changes with a retry of failed operations. Events may be raised on background threads.
/// </summary>
public class PairManager
{
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(30);

    private readonly MirahDbContext _database;
    private readonly GitAutoPushService _gitAutoPush = new();
    private readonly List<MirrorPair> _pairs;
    private readonly Dictionary<int, PairRun> _runs = new();
    private readonly object _lock = new();

    /// <summary>
    /// Event raised when a pair is added, started, stopped or removed.
    /// </summary>
    public event EventHandler<MirrorPair>? PairStatusChanged;

    /// <summary>
    /// Event raised for each progress report of an initial sync.
    /// </summary>
    public event EventHandler<MirroringProgressEventArgs>? MirroringProgress;

    /// <summary>
    /// Event raised when an initial sync starts, is paused or resumed, and completes.
    /// </summary>
    public event EventHandler<MirroringLifecycleEventArgs>? MirroringLifecycle;

    /// <summary>
    /// Loads the stored pairs.
    /// </summary>
    /// <param name="database">The database that stores pairs and history.</param>
    public PairManager(MirahDbContext database)
    {
        _database = database;
        _pairs = database.GetPairs();
    }

    /// <summary>
    /// Gets a copy of the pairs, in the order they were added.
    /// </summary>
    public List<MirrorPair> Pairs
    {
        get
        {
            lock (_lock)
            {
                return _pairs.ToList();
            }
        }
    }

    /// <summary>
    /// Stores and returns a new pair.
    /// </summary>
    /// <param name="sourcePath">The source folder.</param>
    /// <param name="destinationPath">The destination folder.</param>
    public MirrorPair AddPair(string sourcePath, string destinationPath)
    {
        var pair = new MirrorPair { SourcePath = sourcePath, DestinationPath = destinationPath };
        _database.AddPair(pair);
        lock (_lock)
        {
            _pairs.Add(pair);
        }
        PairStatusChanged?.Invoke(this, pair);
        return pair;
    }

    /// <summary>
    /// Saves a pair's settings.
    /// </summary>
    /// <param name="pair">The pair.</param>
    public void UpdatePair(MirrorPair pair) => _database.UpdatePair(pair);

    /// <summary>
    /// Stops and deletes a pair.
    /// </summary>
    /// <param name="id">The pair id.</param>
    public void RemovePair(int id)
    {
        StopPair(id);
        MirrorPair? pair;
        lock (_lock)
        {
            pair = FindPair(id);
            if (pair == null)
            {
                return;
            }
            _pairs.Remove(pair);
        }
        _database.RemovePair(id);
        PairStatusChanged?.Invoke(this, pair);
    }

    /// <summary>
    /// Starts a pair that is known, stopped and not blocked: runs its initial sync, then watches
    /// its source. The task ends when the initial sync ends.
    /// </summary>
    /// <param name="id">The pair id.</param>
    public async Task StartPairAsync(int id)
    {
        MirrorPair pair;
        var run = new PairRun();
        lock (_lock)
        {
            var found = FindPair(id);
            if (found == null || found.IsRunning || GetBlockingPair(id) != null)
            {
                return;
            }
            pair = found;
            pair.IsRunning = true;
            _runs[id] = run;
        }

        PairStatusChanged?.Invoke(this, pair);
        MirroringLifecycle?.Invoke(this, new MirroringLifecycleEventArgs(pair, "Starting"));

        var canceled = false;
        string? error = null;
        try
        {
            var engine = new MirrorEngine(_database, new SkipRulesEngine(), new TrashManager());
            engine.Configure(pair.SourcePath, pair.DestinationPath);
            // The flag is read for each file, so turning Git on or off applies at once.
            engine.FileSynced += (_, path) =>
            {
                if (pair.GitAutoSync)
                {
                    _ = _gitAutoPush.CommitAndPushAsync(path);
                }
            };
            var progress = new ProgressReporter(p => MirroringProgress?.Invoke(this, new MirroringProgressEventArgs(pair, p)));
            await Task.Run(() => engine.PerformInitialSyncAsync(progress, run.Cancellation.Token, run.Control));
            run.StartWatching(engine, RetryInterval);
            Log.Information("Pair {PairId} is watching {Source}", id, engine.SourcePath);
        }
        catch (OperationCanceledException)
        {
            canceled = true;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to start pair {PairId}", id);
            error = ex.Message;
        }

        if (canceled || error != null)
        {
            StopRun(id, run);
        }
        MirroringLifecycle?.Invoke(this, new MirroringLifecycleEventArgs(pair, "Completed") { Canceled = canceled, Error = error });
    }

    /// <summary>
    /// Starts every pair that is not running; the task ends when their initial syncs end.
    /// </summary>
    public Task StartAllAsync()
    {
        var ids = Pairs.Where(p => !p.IsRunning).Select(p => p.Id).ToList();
        return Task.WhenAll(ids.Select(StartPairAsync));
    }

    /// <summary>
    /// Cancels a start still in progress, ends watching and retrying, and marks the pair stopped.
    /// </summary>
    /// <param name="id">The pair id.</param>
    public void StopPair(int id)
    {
        var run = GetRun(id);
        if (run != null)
        {
            StopRun(id, run);
        }
    }

    /// <summary>
    /// Stops every pair.
    /// </summary>
    public void StopAll()
    {
        foreach (var pair in Pairs)
        {
            StopPair(pair.Id);
        }
    }

    /// <summary>
    /// Cancels the initial sync of a pair.
    /// </summary>
    /// <param name="id">The pair id.</param>
    public void CancelStart(int id) => GetRun(id)?.Cancellation.Cancel();

    /// <summary>
    /// Cancels the initial sync of every pair.
    /// </summary>
    public void CancelAllStarts()
    {
        lock (_lock)
        {
            foreach (var run in _runs.Values)
            {
                run.Cancellation.Cancel();
            }
        }
    }

    /// <summary>
    /// Pauses the initial sync of a pair.
    /// </summary>
    /// <param name="id">The pair id.</param>
    public void PauseStart(int id) => SetPaused(id, true);

    /// <summary>
    /// Resumes the paused initial sync of a pair.
    /// </summary>
    /// <param name="id">The pair id.</param>
    public void ResumeStart(int id) => SetPaused(id, false);

    /// <summary>
    /// Finds the other running pair that mirrors into the same folder as this one.
    /// </summary>
    /// <param name="id">The pair id.</param>
    /// <returns>The blocking pair, or null.</returns>
    public MirrorPair? GetBlockingPair(int id)
    {
        lock (_lock)
        {
            var pair = FindPair(id);
            if (pair == null)
            {
                return null;
            }
            var folder = GetMirrorFolder(pair);
            return _pairs.FirstOrDefault(p =>
                p.Id != id && p.IsRunning && string.Equals(GetMirrorFolder(p), folder, StringComparison.OrdinalIgnoreCase));
        }
    }

    private void SetPaused(int id, bool paused)
    {
        PairRun? run;
        MirrorPair? pair;
        lock (_lock)
        {
            run = _runs.GetValueOrDefault(id);
            pair = FindPair(id);
        }
        if (run == null || pair == null)
        {
            return;
        }

        if (paused)
        {
            run.Control.Pause();
        }
        else
        {
            run.Control.Resume();
        }
        MirroringLifecycle?.Invoke(this, new MirroringLifecycleEventArgs(pair, paused ? "Paused" : "Resumed"));
    }

    /// <summary>
    /// Stops a run if it is still the pair's current one, so a late failure of an old run
    /// cannot stop a newer start.
    /// </summary>
    private void StopRun(int id, PairRun run)
    {
        MirrorPair? pair;
        lock (_lock)
        {
            if (!_runs.TryGetValue(id, out var current) || current != run)
            {
                return;
            }
            _runs.Remove(id);
            pair = FindPair(id);
            if (pair != null)
            {
                pair.IsRunning = false;
            }
        }

        run.Stop();
        Log.Information("Pair {PairId} stopped", id);
        if (pair != null)
        {
            PairStatusChanged?.Invoke(this, pair);
        }
    }

    private PairRun? GetRun(int id)
    {
        lock (_lock)
        {
            return _runs.GetValueOrDefault(id);
        }
    }

    private MirrorPair? FindPair(int id) => _pairs.FirstOrDefault(p => p.Id == id);

    private static string GetMirrorFolder(MirrorPair pair)
    {
        char[] separators = [Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar];
        return Path.Combine(pair.DestinationPath.TrimEnd(separators), pair.DisplayName).TrimEnd(separators);
    }

    /// <summary>
    /// What one start of a pair owns: its cancellation, pause control, watcher and retry timer.
    /// Live operations run one at a time, in the order they arrive.
    /// </summary>
    private sealed class PairRun
    {
        private FileSystemWatcher? _watcher;
        private Timer? _retryTimer;
        private Task _lastOperation = Task.CompletedTask;

        public CancellationTokenSource Cancellation { get; } = new();

        public MirroringStartControl Control { get; } = new();

        public void StartWatching(MirrorEngine engine, TimeSpan retryInterval)
        {
            lock (this)
            {
                Cancellation.Token.ThrowIfCancellationRequested();
                var watcher = new FileSystemWatcher(engine.SourcePath)
                {
                    IncludeSubdirectories = true,
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite | NotifyFilters.Size
                };
                watcher.Created += (_, e) => EnqueueFile(engine, SyncOperation.CreateCopy(e.FullPath));
                watcher.Changed += (_, e) => EnqueueFile(engine, SyncOperation.CreateUpdate(e.FullPath));
                watcher.Deleted += (_, e) => Enqueue(engine, new SyncOperation { Type = SyncOperationType.Delete, SourcePath = e.FullPath });
                watcher.Renamed += (_, e) => Enqueue(engine, new SyncOperation
                {
                    Type = SyncOperationType.Rename,
                    SourcePath = e.FullPath,
                    OldPath = e.OldFullPath
                });
                watcher.Error += (_, e) => Log.Warning(e.GetException(), "File watcher error on {Source}", engine.SourcePath);
                watcher.EnableRaisingEvents = true;
                _watcher = watcher;
                _retryTimer = new Timer(_ => _ = engine.ProcessPendingOperationsAsync(), null, retryInterval, retryInterval);
            }
        }

        public void Stop()
        {
            lock (this)
            {
                Cancellation.Cancel();
                _watcher?.Dispose();
                _retryTimer?.Dispose();
            }
        }

        /// <summary>
        /// Folders raise created and changed events too; only files are copied.
        /// </summary>
        private void EnqueueFile(MirrorEngine engine, SyncOperation operation)
        {
            if (File.Exists(operation.SourcePath))
            {
                Enqueue(engine, operation);
            }
        }

        private void Enqueue(MirrorEngine engine, SyncOperation operation)
        {
            lock (this)
            {
                _lastOperation = _lastOperation.ContinueWith(_ => engine.ProcessOperationAsync(operation)).Unwrap();
            }
        }
    }

    private sealed class ProgressReporter(Action<InitialSyncProgress> report) : IProgress<InitialSyncProgress>
    {
        public void Report(InitialSyncProgress value) => report(value);
    }
}

/// <summary>
/// Event arguments for the progress of a pair's initial sync.
/// </summary>
public class MirroringProgressEventArgs : EventArgs
{
    /// <summary>Gets the pair.</summary>
    public MirrorPair Pair { get; }

    /// <summary>Gets the progress.</summary>
    public InitialSyncProgress Progress { get; }

    public MirroringProgressEventArgs(MirrorPair pair, InitialSyncProgress progress)
    {
        Pair = pair;
        Progress = progress;
    }
}

/// <summary>
/// Event arguments for a step in a pair's initial sync.
/// </summary>
public class MirroringLifecycleEventArgs : EventArgs
{
    /// <summary>Gets the pair.</summary>
    public MirrorPair Pair { get; }

    /// <summary>Gets the state: "Starting", "Paused", "Resumed" or "Completed".</summary>
    public string State { get; }

    /// <summary>Gets whether the initial sync is starting.</summary>
    public bool IsStarting => State == "Starting";

    /// <summary>Gets whether the initial sync has ended.</summary>
    public bool IsCompleted => State == "Completed";

    /// <summary>Gets or sets whether the initial sync was cancelled.</summary>
    public bool Canceled { get; init; }

    /// <summary>Gets or sets the message of the error that ended the start.</summary>
    public string? Error { get; init; }

    public MirroringLifecycleEventArgs(MirrorPair pair, string state)
    {
        Pair = pair;
        State = state;
    }
}
