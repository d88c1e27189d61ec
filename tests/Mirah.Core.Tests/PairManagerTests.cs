/*
 * Tests PairManager end to end on real folders. Each test has a temporary folder with its own
 * database file. AddPair creates src/<name> and pairs it with a destination root, and mirrored
 * files are expected in <destination>/<name>. Every MirroringLifecycle event goes into a
 * ConcurrentQueue, because events may arrive from other threads, and States lists one pair's
 * states in the order they arrived. Dispose stops all pairs before deleting the folder.
 */
using System.Collections.Concurrent;
using Mirah.Core.Data;
using Mirah.Core.Models;
using Mirah.Core.Services;

namespace Mirah.Core.Tests;

public sealed class PairManagerTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly MirahDbContext _database;
    private readonly PairManager _manager;
    private readonly ConcurrentQueue<MirroringLifecycleEventArgs> _lifecycle = new();

    public PairManagerTests()
    {
        _database = new MirahDbContext(_folder.PathOf("mirah.db"));
        _manager = new PairManager(_database);
        _manager.MirroringLifecycle += (_, e) => _lifecycle.Enqueue(e);
    }

    public void Dispose()
    {
        _manager.StopAll();
        _folder.Dispose();
    }

    private MirrorPair AddPair(string sourceName, string destinationName = "dest")
    {
        // The source folder is created first, since a missing source makes the start end with an
        // error, as the last test shows.
        Directory.CreateDirectory(_folder.PathOf("src", sourceName));
        return _manager.AddPair(_folder.PathOf("src", sourceName), _folder.PathOf(destinationName));
    }

    private string[] States(MirrorPair pair) => _lifecycle.Where(e => e.Pair.Id == pair.Id).Select(e => e.State).ToArray();

    [Fact]
    public async Task AddAndStart_MirrorsTree_RaisesEvents_AndRecordsSuccessHistory()
    {
        _folder.Write("src/Photos/a.txt", "a");
        _folder.Write("src/Photos/sub/b.txt", "b");
        var pair = AddPair("Photos");
        var progress = new ConcurrentQueue<MirroringProgressEventArgs>();
        _manager.MirroringProgress += (_, e) => progress.Enqueue(e);

        await _manager.StartPairAsync(pair.Id);

        Assert.Equal("b", File.ReadAllText(_folder.PathOf("dest", "Photos", "sub", "b.txt")));
        // The states must be exactly Starting then Completed, with no cancellation or error. The
        // two progress events and the two success rows match the two source files.
        Assert.Equal(["Starting", "Completed"], States(pair));
        var completed = _lifecycle.Last();
        Assert.False(completed.Canceled);
        Assert.Null(completed.Error);
        Assert.Equal(2, progress.Count(e => e.Pair.Id == pair.Id));
        Assert.Equal(1, _manager.Pairs.Count(p => p.IsRunning));
        Assert.Equal(2, _database.GetRecentHistory(1000, 0).Count(h => h.Status == "success"));
    }

    [Fact]
    public async Task RunningPair_MirrorsNewChangedRenamedAndDeletedFiles()
    {
        var changed = _folder.Write("src/Live/changed.txt", "v1");
        var pair = AddPair("Live");
        await _manager.StartPairAsync(pair.Id);
        string Dest(string name) => _folder.PathOf("dest", "Live", name);

        var created = _folder.Write("src/Live/new.txt", "new");
        // Each step waits for the live watcher to mirror the change before the next change is
        // made. A rename must remove the old name, and a delete must put the file in
        // dest/Live/.mirah-trash/SourceDeleted.
        Assert.True(await TestFolder.WaitUntil(() => TestFolder.Mirrored(created, Dest("new.txt"))));
        File.WriteAllText(changed, "v2");
        Assert.True(await TestFolder.WaitUntil(() => TestFolder.Mirrored(changed, Dest("changed.txt"))));
        Assert.Equal("v2", File.ReadAllText(Dest("changed.txt")));
        File.Move(_folder.PathOf("src", "Live", "new.txt"), _folder.PathOf("src", "Live", "renamed.txt"));
        Assert.True(await TestFolder.WaitUntil(() => File.Exists(Dest("renamed.txt")) && !File.Exists(Dest("new.txt"))));
        File.Delete(changed);
        Assert.True(await TestFolder.WaitUntil(() => File.Exists(Dest(".mirah-trash/SourceDeleted/changed.txt"))));
        Assert.False(File.Exists(Dest("changed.txt")));
    }

    [Fact]
    public async Task StopAndStopAll_EndLiveMirroring()
    {
        var first = AddPair("One", "dest1");
        var second = AddPair("Two", "dest2");
        await _manager.StartAllAsync();
        Assert.True(first.IsRunning && second.IsRunning);

        // Stopping one pair must leave the other running. After both are stopped, files written a
        // second earlier must not reach either destination.
        _manager.StopPair(first.Id);
        Assert.False(first.IsRunning);
        Assert.True(second.IsRunning);
        _manager.StopAll();
        Assert.False(second.IsRunning);

        _folder.Write("src/One/late.txt", "x");
        _folder.Write("src/Two/late.txt", "x");
        await Task.Delay(1000);
        Assert.False(File.Exists(_folder.PathOf("dest1", "One", "late.txt")));
        Assert.False(File.Exists(_folder.PathOf("dest2", "Two", "late.txt")));
    }

    [Fact]
    public async Task InitialSync_CanBePausedResumedAndCanceled()
    {
        // 300 files of 1000 bytes each give the initial sync enough work that the pause lands
        // before it finishes.
        for (var i = 0; i < 300; i++)
        {
            _folder.Write($"src/Big/f{i}.txt", new string('x', 1000));
        }
        var pair = AddPair("Big");
        int Copied() => Directory.Exists(_folder.PathOf("dest", "Big")) ? Directory.GetFiles(_folder.PathOf("dest", "Big")).Length : 0;

        var start = _manager.StartPairAsync(pair.Id);
        // The start is not awaited, so the pause reaches a sync in progress. Two counts taken 300
        // ms apart must be equal, which shows nothing is copied while paused.
        _manager.PauseStart(pair.Id);
        await Task.Delay(300);
        var whilePaused = Copied();
        await Task.Delay(300);
        Assert.Equal(whilePaused, Copied());
        // Resume, Pause and Cancel follow one another at once. The start still ends with a
        // Completed state, marked Canceled, the pair does not run, and fewer than 300 files are
        // copied.
        _manager.ResumeStart(pair.Id);
        _manager.PauseStart(pair.Id);
        _manager.CancelStart(pair.Id);
        await start.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(["Starting", "Paused", "Resumed", "Paused", "Completed"], States(pair));
        Assert.True(_lifecycle.Last().Canceled);
        Assert.False(pair.IsRunning);
        Assert.True(Copied() < 300);
    }

    [Fact]
    public async Task PairIntoTheSameFolder_IsBlockedWhileTheFirstRuns()
    {
        var first = AddPair(Path.Combine("a", "Data"));
        // The sources a/Data and b/Data differ, but both end in Data, and the destination differs
        // only by a trailing separator, so both pairs write into dest/Data. While the first runs
        // it blocks the second, even under StartAllAsync, while Other still starts. Once the first
        // stops, nothing blocks the second.
        var second = _manager.AddPair(_folder.PathOf("src", "b", "Data"), _folder.PathOf("dest") + Path.DirectorySeparatorChar);
        var other = AddPair("Other");
        await _manager.StartPairAsync(first.Id);

        Assert.Equal(first.Id, _manager.GetBlockingPair(second.Id)?.Id);
        await _manager.StartPairAsync(second.Id);
        Assert.False(second.IsRunning);
        await _manager.StartAllAsync();
        Assert.True(other.IsRunning);
        Assert.False(second.IsRunning);

        _manager.StopPair(first.Id);
        Assert.Null(_manager.GetBlockingPair(second.Id));
    }

    [Fact]
    public void Pairs_AndTheirGitSetting_SurviveARestart_AndRemovedPairsDoNot()
    {
        var kept = AddPair("Kept");
        var removed = AddPair("Removed");
        kept.GitAutoSync = true;
        _manager.UpdatePair(kept);
        _manager.RemovePair(removed.Id);

        // A second PairManager opened on the same database file must load only the kept pair, with
        // its paths and Git setting. Its DisplayName is expected to be the source folder's name.
        var reloaded = new PairManager(new MirahDbContext(_folder.PathOf("mirah.db")));

        var pair = Assert.Single(reloaded.Pairs);
        Assert.Equal((kept.Id, kept.SourcePath, kept.DestinationPath, true), (pair.Id, pair.SourcePath, pair.DestinationPath, pair.GitAutoSync));
        Assert.Equal("Kept", pair.DisplayName);
    }

    [Fact]
    public async Task MissingSourceFolder_EndsTheStartWithAnError()
    {
        // The source folder is never created, so starting must end with a lifecycle error and
        // leave the pair stopped.
        var pair = _manager.AddPair(_folder.PathOf("src", "Missing"), _folder.PathOf("dest"));

        await _manager.StartPairAsync(pair.Id);

        Assert.False(string.IsNullOrEmpty(_lifecycle.Last().Error));
        Assert.False(pair.IsRunning);
    }
}
