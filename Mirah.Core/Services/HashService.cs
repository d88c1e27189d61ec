using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Serilog;

namespace Mirah.Core.Services;

/// <summary>
/// Service for calculating file hashes and comparing files.
/// </summary>
public static class HashService
{
    /// <summary>
    /// Used both as the FileStream buffer and as the size below which FilesAreIdenticalAsync
    /// compares raw bytes instead of hashes.
    /// </summary>
    private const int BufferSize = 81920; // 80KB buffer for large files

    /// <summary>
    /// Computes the SHA-256 hash of a file.
    /// </summary>
    /// <param name="filePath">The path to the file.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The SHA-256 hash as a lowercase hex string.</returns>
    public static async Task<string> ComputeFileHashAsync(
        string filePath,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // FileShare.Read lets other readers keep the file open while it is hashed, but a
            // process writing to it makes the open fail.
            await using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                BufferSize,
                FileOptions.Asynchronous | FileOptions.SequentialScan);

            using var sha256 = SHA256.Create();
            var hashBytes = await sha256.ComputeHashAsync(stream, cancellationToken);
            // Convert.ToHexString returns upper-case hex, so it is lowered here; a SHA-256 result
            // is always 64 characters.
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to compute hash for {FilePath}", filePath);
            throw;
        }
    }

    /// <summary>
    /// Computes the SHA-256 hash of a file synchronously.
    /// </summary>
    /// <param name="filePath">The path to the file.</param>
    /// <returns>The SHA-256 hash as a lowercase hex string.</returns>
    public static string ComputeFileHash(string filePath)
    {
        try
        {
            using var stream = new FileStream(
                filePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                BufferSize,
                FileOptions.SequentialScan);

            using var sha256 = SHA256.Create();
            var hashBytes = sha256.ComputeHash(stream);
            return Convert.ToHexString(hashBytes).ToLowerInvariant();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Failed to compute hash for {FilePath}", filePath);
            throw;
        }
    }

    /// <summary>
    /// Verifies that a file matches the expected hash.
    /// </summary>
    /// <param name="filePath">The path to the file.</param>
    /// <param name="expectedHash">The expected SHA-256 hash.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if the hash matches, false otherwise; a cancellation is thrown, not returned.</returns>
    public static async Task<bool> VerifyFileHashAsync(
        string filePath,
        string expectedHash,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var actualHash = await ComputeFileHashAsync(filePath, cancellationToken);
            // The case-insensitive compare lets an expected hash in upper-case hex match the
            // lower-case hex produced by ComputeFileHashAsync.
            return string.Equals(actualHash, expectedHash, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Compares two files to determine if they are identical.
    /// First compares sizes, then the content of small files directly, then hashes of larger files.
    /// </summary>
    /// <param name="file1">Path to first file.</param>
    /// <param name="file2">Path to second file.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>True if files are identical, false otherwise; a cancellation is thrown, not returned.</returns>
    public static async Task<bool> FilesAreIdenticalAsync(
        string file1,
        string file2,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var info1 = new FileInfo(file1);
            var info2 = new FileInfo(file2);

            // Quick check: different sizes means different files
            if (info1.Length != info2.Length)
                return false;

            // Quick check: for small files, compare content directly
            if (info1.Length < BufferSize)
            {
                var bytes1 = await File.ReadAllBytesAsync(file1, cancellationToken);
                var bytes2 = await File.ReadAllBytesAsync(file2, cancellationToken);
                return bytes1.SequenceEqual(bytes2);
            }

            // For larger files, compare hashes
            var hashTask1 = ComputeFileHashAsync(file1, cancellationToken);
            var hashTask2 = ComputeFileHashAsync(file2, cancellationToken);

            await Task.WhenAll(hashTask1, hashTask2);

            var hash1 = await hashTask1;
            var hash2 = await hashTask2;

            return string.Equals(hash1, hash2, StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            Log.Warning(ex, "Failed to compare files {File1} and {File2}", file1, file2);
            return false;
        }
    }
}
