/*
 * Tests MirrorEngine directly, with its own database file, SkipRulesEngine and TrashManager, over
 * the source src/Docs and the destination root dest. Each test either builds SyncOperations and
 * passes them to ProcessOperationAsync, or calls the initial sync, the pending retry pass or the
 * orphan methods. It then checks the files under dest/Docs, the trash folders, the history rows
 * and the pending queue in the database. Because mirrored files land in dest/Docs, the source
 * folder's own name is kept under the destination root.
 */
using Mirah.Core.Data;
using Mirah.Core.Diagnostics;
using Mirah.Core.Models;
using Mirah.Core.Services;

namespace Mirah.Core.Tests;

public sealed class MirrorEngineTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly MirahDbContext _database;
    private readonly MirrorEngine _engine;
    private readonly string _source;
    private readonly string _destination;

    public MirrorEngineTests()
    {
        _database = new MirahDbContext(_folder.PathOf("mirah.db"));
        _engine = new MirrorEngine(_database, new SkipRulesEngine(), new TrashManager());
        _source = _folder.PathOf("src", "Docs");
        Directory.CreateDirectory(_source);
        // The source is given with a trailing separator, and the mirror is still expected in
        // dest/Docs, so that separator must not change the folder name taken from the source.
        _engine.Configure(_source + Path.DirectorySeparatorChar, _folder.PathOf("dest"));
        _destination = _folder.PathOf("dest", "Docs");
    }

    public void Dispose() => _folder.Dispose();

    private string Src(string relative, string content) => _folder.Write(Path.Combine("src", "Docs", relative), content);

    private string Dest(string relative) => Path.Combine(_destination, relative);

    [Fact]
    public async Task Copy_NewFile_MirrorsContentHashTimestampsAndHistory()
    {
        var file = Src(Path.Combine("sub", "a.txt"), "hello");
        // A fixed time stamp lets the test check that the write time is copied to the destination
        // exactly.
        File.SetLastWriteTimeUtc(file, new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc));
        var synced = new List<string>();
        _engine.FileSynced += (_, path) => synced.Add(path);
        var operation = SyncOperation.CreateCopy(file);

        await _engine.ProcessOperationAsync(operation);

        Assert.Equal("hello", File.ReadAllText(Dest("sub/a.txt")));
        Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5, DateTimeKind.Utc), File.GetLastWriteTimeUtc(Dest("sub/a.txt")));
        // Processing fills operation.Hash with the hash of the five-byte content "hello".
        Assert.Equal("2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824", operation.Hash);
        Assert.Equal([Dest("sub/a.txt")], synced);
        var row = Assert.Single(_database.GetRecentHistory(10, 0));
        // One history row is expected, with status "success", type Copy and size 5, the length of
        // "hello".
        Assert.Equal(("success", SyncOperationType.Copy, 5L), (row.Status, row.OperationType, row.FileSize));
    }

    [Fact]
    public async Task Update_ReplacesChangedContent_AndLeavesIdenticalFileUnwritten()
    {
        var file = Src("a.txt", "new");
        _folder.Write("dest/Docs/a.txt", "old");
        await _engine.ProcessOperationAsync(SyncOperation.CreateUpdate(file));
        Assert.Equal("new", File.ReadAllText(Dest("a.txt")));

        // An update with unchanged content must not rewrite the file: the old marker time still
        // being on the destination shows that nothing was written.
        var marker = new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(Dest("a.txt"), marker);
        await _engine.ProcessOperationAsync(SyncOperation.CreateUpdate(file));
        Assert.Equal(marker, File.GetLastWriteTimeUtc(Dest("a.txt")));
    }

    [Fact]
    public async Task Delete_MovesDestinationFileToTrash_KeepingAnEarlierTrashedCopy()
    {
        // Deletes a.txt twice. The first round is trashed as a.txt. In the second round that name
        // is taken, so MoveToTrash adds a time stamp, giving a name like
        // a_20240101_120000_000.txt, which matches "a_*.txt". The trash sits in
        // dest/Docs/.mirah-trash under the TrashType name, SourceDeleted, followed by the relative
        // path sub/a.txt.
        for (var round = 1; round <= 2; round++)
        {
            _folder.Write("dest/Docs/sub/a.txt", $"round {round}");
            await _engine.ProcessOperationAsync(new SyncOperation
            {
                Type = SyncOperationType.Delete,
                SourcePath = Path.Combine(_source, "sub", "a.txt")
            });
            Assert.False(File.Exists(Dest("sub/a.txt")));
        }

        var trash = Dest(".mirah-trash/SourceDeleted/sub");
        Assert.Equal("round 1", File.ReadAllText(Path.Combine(trash, "a.txt")));
        var stamped = Assert.Single(Directory.GetFiles(trash, "a_*.txt"));
        Assert.Equal("round 2", File.ReadAllText(stamped));
    }

    [Fact]
    public async Task Rename_MovesMirroredFile_AndCopiesWhenOldNameWasNeverMirrored()
    {
        // In the first case old.txt exists in the destination, so it is moved to new.txt. In the
        // second case never.txt was never mirrored, so the engine copies other.txt and changes the
        // operation's Type to Copy.
        var renamed = Src("new.txt", "content");
        _folder.Write("dest/Docs/old.txt", "content");
        await _engine.ProcessOperationAsync(new SyncOperation
        {
            Type = SyncOperationType.Rename,
            SourcePath = renamed,
            OldPath = Path.Combine(_source, "old.txt")
        });
        Assert.False(File.Exists(Dest("old.txt")));
        Assert.Equal("content", File.ReadAllText(Dest("new.txt")));

        var second = Src("other.txt", "other");
        var operation = new SyncOperation
        {
            Type = SyncOperationType.Rename,
            SourcePath = second,
            OldPath = Path.Combine(_source, "never.txt")
        };
        await _engine.ProcessOperationAsync(operation);
        Assert.Equal("other", File.ReadAllText(Dest("other.txt")));
        Assert.Equal(SyncOperationType.Copy, operation.Type);
    }

    [Fact]
    public async Task SkipRules_KeepNamedFileAndFolderOutOfLiveAndInitialSync()
    {
        // GetRules drops the comment line and the blank line. "*.tmp" has no "/", so it is matched
        // against each path segment at any depth, which covers deep/y.tmp. "cache/" applies to
        // folders only. For cache/data.txt the segments are [cache, data.txt]; at the first
        // segment the entry counts as a folder because more segments follow, and ^cache$ matches.
        Src(".mirahignore", "# comment\n\n*.tmp\ncache/\n");
        var tmp = Src("x.tmp", "t");
        var cached = Src(Path.Combine("cache", "data.txt"), "c");
        Src(Path.Combine("deep", "y.tmp"), "t");
        Src(Path.Combine("deep", "keep.txt"), "k");

        await _engine.ProcessOperationAsync(SyncOperation.CreateCopy(tmp));
        await _engine.ProcessOperationAsync(SyncOperation.CreateCopy(cached));
        // Both live operations are recorded in history with status "skipped" instead of being
        // copied.
        Assert.All(_database.GetRecentHistory(10, 0), row => Assert.Equal("skipped", row.Status));

        await _engine.PerformInitialSyncAsync();

        Assert.True(File.Exists(Dest("deep/keep.txt")));
        Assert.False(File.Exists(Dest("x.tmp")));
        Assert.False(File.Exists(Dest("deep/y.tmp")));
        Assert.False(Directory.Exists(Dest("cache")));
    }

    [Fact]
    public async Task Retry_MissingSourceIsQueued_ThenCompletedOnceItExists()
    {
        // The source file does not exist yet, so the copy fails and is queued with RetryCount 1.
        var file = Path.Combine(_source, "late.txt");
        await _engine.ProcessOperationAsync(SyncOperation.CreateCopy(file));
        var pending = Assert.Single(_database.GetPendingOperations());
        Assert.Equal((1, file, SyncOperationType.Copy), (pending.RetryCount, pending.SourcePath, pending.Type));

        Src("late.txt", "arrived");
        // Once the file exists, a pending pass copies it and removes it from the queue.
        await _engine.ProcessPendingOperationsAsync();

        Assert.Equal("arrived", File.ReadAllText(Dest("late.txt")));
        Assert.Empty(_database.GetPendingOperations());
    }

    [Fact]
    public async Task Retry_FifthFailureLeavesTheQueueAndRaisesError()
    {
        string? error = null;
        _engine.Error += (_, message) => error = message;
        // The first failure queues the operation with count 1, and passes 2 to 4 each raise the
        // count by one without raising Error. The fifth failure drops the operation and raises
        // Error with a message naming the file.
        await _engine.ProcessOperationAsync(SyncOperation.CreateCopy(Path.Combine(_source, "never.txt")));
        for (var pass = 2; pass <= 4; pass++)
        {
            await _engine.ProcessPendingOperationsAsync();
            Assert.Equal(pass, Assert.Single(_database.GetPendingOperations()).RetryCount);
        }
        Assert.Null(error);

        await _engine.ProcessPendingOperationsAsync();

        Assert.Empty(_database.GetPendingOperations());
        Assert.Contains("never.txt", error);
    }

    [Fact]
    public async Task InitialSync_MirrorsTree_LeavesIdenticalFiles_AndReportsProgress()
    {
        Src("a.txt", "a");
        Src(Path.Combine("one", "b.txt"), "b");
        Src(Path.Combine("one", "two", "c.txt"), "c");
        // same.txt already matches in the destination. Progress still counts it: four reports, and
        // 7 bytes, which is 1+1+1+4. History holds only the three copied files.
        Src("same.txt", "same");
        _folder.Write("dest/Docs/same.txt", "same");
        var reports = new List<InitialSyncProgress>();

        await _engine.PerformInitialSyncAsync(new SynchronousProgress(reports.Add));

        Assert.Equal("c", File.ReadAllText(Dest("one/two/c.txt")));
        Assert.Equal("b", File.ReadAllText(Dest("one/b.txt")));
        Assert.Equal([1, 2, 3, 4], reports.Select(r => r.ProcessedFiles));
        Assert.Equal(7, reports[^1].ProcessedBytes);
        Assert.Equal(3, _database.GetRecentHistory(10, 0).Count);
    }

    [Fact]
    public async Task InitialSync_IsHeldByPause_AndStoppedByCancellation()
    {
        Src("a.txt", "a");
        // The control is paused before the sync starts, so after 500 ms the sync has not finished
        // and nothing has been copied; Resume lets it complete.
        var control = new MirroringStartControl();
        control.Pause();
        var sync = Task.Run(() => _engine.PerformInitialSyncAsync(null, CancellationToken.None, control));
        await Task.Delay(500);
        Assert.False(sync.IsCompleted);
        Assert.False(File.Exists(Dest("a.txt")));
        control.Resume();
        await sync.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.True(File.Exists(Dest("a.txt")));

        Src("b.txt", "b");
        // The sync is cancelled while paused, so it ends with OperationCanceledException and b.txt
        // is not copied.
        control.Pause();
        using var cancellation = new CancellationTokenSource();
        var canceled = Task.Run(() => _engine.PerformInitialSyncAsync(null, cancellation.Token, control));
        await Task.Delay(300);
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => canceled);
        Assert.False(File.Exists(Dest("b.txt")));
    }

    [Fact]
    public void Orphans_AreListedAndMovedToTrash()
    {
        Src("kept.txt", "k");
        _folder.Write("dest/Docs/kept.txt", "k");
        var orphanFile = _folder.Write("dest/Docs/gone.txt", "g");
        Directory.CreateDirectory(Dest("empty"));

        // Orphans are destination entries with no source. Here they are gone.txt and the empty
        // folder, which is listed with a trailing "/"; kept.txt has a source and is not listed.
        var orphans = _engine.FindOrphanedFiles();

        Assert.Equal(["empty/", "gone.txt"], orphans.Select(o => o.RelativePath).Order());
        foreach (var orphan in orphans)
        {
            // The file moves to .mirah-trash/Orphaned, and the removed empty folder is recorded as
            // a folder at the same place in the trash.
            _engine.DeleteOrphanedFile(orphan.FullPath, orphan.IsFolder);
        }
        Assert.False(File.Exists(orphanFile));
        Assert.False(Directory.Exists(Dest("empty")));
        Assert.Equal("g", File.ReadAllText(Dest(".mirah-trash/Orphaned/gone.txt")));
        Assert.True(Directory.Exists(Dest(".mirah-trash/Orphaned/empty")));
        // The trash folder now exists inside dest/Docs, yet a new search must report nothing
        // except kept.txt.
        Assert.DoesNotContain(_engine.FindOrphanedFiles(), o => o.RelativePath != "kept.txt");
    }

    /// <summary>
    /// Calls the callback on the reporting thread itself, unlike Progress&lt;T&gt;, which posts to
    /// a captured context, so the list is complete as soon as the sync's await returns.
    /// </summary>
    private sealed class SynchronousProgress(Action<InitialSyncProgress> report) : IProgress<InitialSyncProgress>
    {
        public void Report(InitialSyncProgress value) => report(value);
    }
}
