using System.Diagnostics;
using Serilog;

namespace Mirah.Core.Services;

/// <summary>
/// Commits and pushes a synced file with the <c>git</c> program, in the nearest repository that
/// holds it. One repository operation runs at a time; failures are logged, never thrown.
/// </summary>
public class GitAutoPushService
{
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Runs <c>git add -A</c>, <c>git commit</c> and <c>git push</c> in the repository holding the
    /// file; nothing is pushed when there is nothing to commit.
    /// </summary>
    /// <param name="filePath">The synced file in the destination.</param>
    public async Task CommitAndPushAsync(string filePath)
    {
        await _gate.WaitAsync();
        try
        {
            var repository = FindRepository(filePath);
            if (repository == null)
            {
                Log.Warning("Git Auto-Push: no git repository holds {File}", filePath);
                return;
            }

            await RunGitAsync(repository, "add", "-A");
            // Exit code 0 means that nothing is staged.
            if (await RunGitAsync(repository, "diff", "--cached", "--quiet") == 0)
            {
                return;
            }

            var relativePath = Path.GetRelativePath(repository, filePath).Replace('\\', '/');
            if (await RunGitAsync(repository, "commit", "-m", $"Auto-sync: {relativePath}") == 0)
            {
                await RunGitAsync(repository, "push");
            }
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Git Auto-Push failed for {File}", filePath);
        }
        finally
        {
            _gate.Release();
        }
    }

    private static string? FindRepository(string filePath)
    {
        for (var folder = Path.GetDirectoryName(filePath); !string.IsNullOrEmpty(folder); folder = Path.GetDirectoryName(folder))
        {
            var gitPath = Path.Combine(folder, ".git");
            if (Directory.Exists(gitPath) || File.Exists(gitPath))
            {
                return folder;
            }
        }
        return null;
    }

    private static async Task<int> RunGitAsync(string repository, params string[] arguments)
    {
        var startInfo = new ProcessStartInfo("git")
        {
            WorkingDirectory = repository,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var argument in arguments)
        {
            startInfo.ArgumentList.Add(argument);
        }
        // A push that needs credentials fails instead of waiting for a prompt nobody sees.
        startInfo.Environment["GIT_TERMINAL_PROMPT"] = "0";

        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        // "git diff --quiet" answers 1 for "there are changes", which is no failure.
        if (process.ExitCode != 0 && arguments[0] != "diff")
        {
            Log.Warning("git {Arguments} failed in {Repository} ({ExitCode}): {Error}{Output}",
                string.Join(' ', arguments), repository, process.ExitCode, await error, await output);
        }
        return process.ExitCode;
    }
}
