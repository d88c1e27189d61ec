/*
 * Tests that SkipRulesEngine reads a .mirahignore file in a temporary root folder and decides from
 * it which relative paths to skip; Dispose deletes that folder.
 */
using Mirah.Core.Services;

namespace Mirah.Core.Tests;

public sealed class SkipRulesEngineTests : IDisposable
{
    private readonly TestFolder _folder = new();
    private readonly SkipRulesEngine _rules = new();

    public void Dispose() => _folder.Dispose();

    [Theory]
    [InlineData("a.log", true)]
    [InlineData("deep/er/b.LOG", true)]
    [InlineData("a.log.txt", false)]
    [InlineData("build", false)]
    [InlineData("build/", true)]
    [InlineData("src/build/out.bin", true)]
    [InlineData("docs/draft/x.md", true)]
    [InlineData("other/docs/draft/x.md", false)]
    [InlineData("file1.txt", true)]
    [InlineData("file10.txt", false)]
    [InlineData(@"src\build\out.bin", true)]
    public void Patterns_MatchNamesAtAnyDepth_PathsFromRoot_AndFoldersOnly(string path, bool skipped)
    {
        // Comment and blank lines sit among the patterns; the cases expect "build" alone kept but
        // "build/" skipped, "/docs/draft" matched only from the root, "?" matching exactly one
        // character, and backslashes treated like slashes.
        _folder.Write(".mirahignore", "# logs\n*.log\n\nbuild/\n/docs/draft\nfile?.txt\n");
        Assert.Equal(skipped, _rules.ShouldSkip(path, _folder.Root));
    }

    [Fact]
    public void Rules_AreReadAgainWhenTheFileChanges_AndNothingIsSkippedWithoutIt()
    {
        Assert.False(_rules.ShouldSkip("a.log", _folder.Root));
        var file = _folder.Write(".mirahignore", "*.log");
        Assert.True(_rules.ShouldSkip("a.log", _folder.Root));
        File.WriteAllText(file, "*.txt");
        // The write time is moved a minute ahead so the rewrite registers as a change even if both
        // writes share one timestamp.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));
        Assert.False(_rules.ShouldSkip("a.log", _folder.Root));
    }
}
