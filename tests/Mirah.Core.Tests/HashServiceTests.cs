/*
 * Tests HashService's static helpers on files written to a temporary folder: hashing with the
 * async and sync calls, verification against an expected hash, and file comparison.
 */
using Mirah.Core.Services;

namespace Mirah.Core.Tests;

public sealed class HashServiceTests : IDisposable
{
    private readonly TestFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task Hash_IsSha256OfContent_AndVerifyIgnoresCase()
    {
        var file = _folder.Write("abc.txt", "abc");
        // The expected lowercase hex hash of the three-byte content. Verification is also checked
        // with the upper-case form, with an all-zero hash, and with a missing file, which must
        // return false rather than throw.
        const string expected = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";

        Assert.Equal(expected, await HashService.ComputeFileHashAsync(file));
        Assert.Equal(expected, HashService.ComputeFileHash(file));
        Assert.True(await HashService.VerifyFileHashAsync(file, expected.ToUpperInvariant()));
        Assert.False(await HashService.VerifyFileHashAsync(file, new string('0', 64)));
        Assert.False(await HashService.VerifyFileHashAsync(_folder.PathOf("missing"), expected));
    }

    [Theory]
    [InlineData(100)]
    [InlineData(200_000)]
    public async Task FilesAreIdentical_ComparesContentBelowAndAbove80KB(int size)
    {
        // The sizes 100 and 200,000 fall on each side of the 80 KB limit named in the test. c
        // differs only in its last character, and d differs in length.
        var content = new string('x', size);
        var a = _folder.Write("a", content);
        var b = _folder.Write("b", content);
        var c = _folder.Write("c", content[..^1] + "y");

        Assert.True(await HashService.FilesAreIdenticalAsync(a, b));
        Assert.False(await HashService.FilesAreIdenticalAsync(a, c));
        Assert.False(await HashService.FilesAreIdenticalAsync(a, _folder.Write("d", "short")));
    }
}
