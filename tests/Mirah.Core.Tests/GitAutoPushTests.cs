/*
 * Tests the Git option of a mirror pair by running real git commands. The constructor opens a
 * database in a fresh temporary folder and writes one source file, src/Notes/a.txt.
 * CreateRepositories makes a bare remote and a clone of it that serves as the destination, and
 * StartPair adds, configures and starts a pair through PairManager. Assertions run git against the
 * remote or the clone, polling until the expected file names appear. Dispose stops every pair
 * before deleting the folder, so no watcher is left on the deleted paths.
 */
using System.Diagnostics;
using Mirah.Core.Data;
using Mirah.Core.Services;

namespace Mirah.Core.Tests;

public sealed class GitAutoPushTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly PairManager _manager;

    public GitAutoPushTests()
    {
        _manager = new PairManager(new MirahDbContext(_folder.PathOf("mirah.db")));
        _folder.Write("src/Notes/a.txt", "a");
    }

    public void Dispose()
    {
        _manager.StopAll();
        _folder.Dispose();
    }

    private static string Git(string folder, params string[] arguments)
    {
        // No shell is used: each argument goes into ArgumentList on its own, so a path with spaces
        // stays one argument. Standard output is read to the end before WaitForExit, so the
        // process cannot block on a full output pipe.
        var startInfo = new ProcessStartInfo("git") { WorkingDirectory = folder, RedirectStandardOutput = true, RedirectStandardError = true };
        arguments.ToList().ForEach(startInfo.ArgumentList.Add);
        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    /// <summary>A bare remote and a clone of it as the destination, with its own identity.</summary>
    private (string Remote, string Destination) CreateRepositories()
    {
        var remote = _folder.PathOf("remote.git");
        Directory.CreateDirectory(remote);
        Git(remote, "init", "--bare");
        // The clone is made from the folder root into "dest", so its path is the same as
        // PathOf("dest").
        Git(_folder.Root, "clone", remote, "dest");
        var destination = _folder.PathOf("dest");
        // The identity is set in the clone itself, so commits made in the destination do not
        // depend on the machine's global git settings.
        Git(destination, "config", "user.name", "Test");
        Git(destination, "config", "user.email", "test@example.invalid");
        return (remote, destination);
    }

    private async Task<Mirah.Core.Models.MirrorPair> StartPair(string destination, bool gitAutoSync)
    {
        var pair = _manager.AddPair(_folder.PathOf("src", "Notes"), destination);
        // The flag is set and passed to UpdatePair before the start, because the first test
        // expects the initial sync to be committed as well.
        pair.GitAutoSync = gitAutoSync;
        _manager.UpdatePair(pair);
        await _manager.StartPairAsync(pair.Id);
        Assert.True(pair.IsRunning);
        return pair;
    }

    [Fact]
    public async Task GitOn_CommitsAndPushesTheInitialSyncAndLiveChanges()
    {
        var (remote, destination) = CreateRepositories();
        await StartPair(destination, gitAutoSync: true);
        // An empty --format prints only the changed file names of each commit, and --all covers
        // every branch pushed to the remote.
        string Pushed() => Git(remote, "log", "--all", "--name-only", "--format=");

        Assert.True(await TestFolder.WaitUntil(() => Pushed().Contains("Notes/a.txt")));
        _folder.Write("src/Notes/b.txt", "b");
        Assert.True(await TestFolder.WaitUntil(() => Pushed().Contains("Notes/b.txt")));
        Assert.Contains("Auto-sync: Notes/", Git(remote, "log", "--all", "--format=%s"));
    }

    [Fact]
    public async Task GitOff_CommitsNothing()
    {
        var (_, destination) = CreateRepositories();
        await StartPair(destination, gitAutoSync: false);
        // Gives any commit one second to appear. Empty rev-list output means the clone has no
        // commit at all, while the mirrored file still exists.
        await Task.Delay(1000);

        Assert.True(File.Exists(_folder.PathOf("dest", "Notes", "a.txt")));
        Assert.Equal("", Git(destination, "rev-list", "--all"));
    }

    [Fact]
    public async Task GitOn_WithoutRepository_StillSyncs()
    {
        // "plain" is an ordinary folder, not a repository; the mirroring is expected to go on with
        // Git turned on.
        await StartPair(_folder.PathOf("plain"), gitAutoSync: true);

        Assert.Equal("a", File.ReadAllText(_folder.PathOf("plain", "Notes", "a.txt")));
    }
}
