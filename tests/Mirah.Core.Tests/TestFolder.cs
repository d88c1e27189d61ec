namespace Mirah.Core.Tests;

/// <summary>A temporary folder that is deleted after the test.</summary>
public sealed class TestFolder : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("mirah-test-").FullName;

    public string PathOf(params string[] parts) => Path.Combine([Root, .. parts]);

    public string Write(string relativePath, string content)
    {
        var path = PathOf(relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// True once the engine has finished copying: it sets the source's write time last. Nothing
    /// is read, since a reader's lock would make a copy running at that moment fail.
    /// </summary>
    public static bool Mirrored(string source, string destination) =>
        File.Exists(destination)
        && File.GetLastWriteTimeUtc(destination) == File.GetLastWriteTimeUtc(source)
        && new FileInfo(destination).Length == new FileInfo(source).Length;

    public static async Task<bool> WaitUntil(Func<bool> condition, int seconds = 15)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) return false;
            await Task.Delay(100);
        }
        return true;
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
