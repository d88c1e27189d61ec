using Mirah.Core.Models;
using Serilog;

namespace Mirah.Core.Services;

/// <summary>
/// Keeps removed destination files in <c>.mirah-trash</c> at the destination root, in a folder per
/// <see cref="TrashType"/>, under their path relative to the destination root.
/// </summary>
public class TrashManager
{
    /// <summary>The name of the trash folder at the destination root.</summary>
    private const string TrashFolderName = ".mirah-trash";

    private string _destinationRoot = string.Empty;
    private string _trashRoot = string.Empty;

    /// <summary>
    /// Puts the trash under a destination root.
    /// </summary>
    /// <param name="destinationRoot">The destination root.</param>
    public void Configure(string destinationRoot)
    {
        _destinationRoot = destinationRoot;
        _trashRoot = Path.Combine(destinationRoot, TrashFolderName);
    }

    /// <summary>
    /// Moves a destination file into the trash. A file already at that place is kept, and the new
    /// one gets a time stamp in its name.
    /// </summary>
    /// <param name="path">The file in the destination.</param>
    /// <param name="originalPath">The path the file stood for, for the log.</param>
    /// <param name="type">Why the file is removed.</param>
    public void MoveToTrash(string path, string originalPath, TrashType type)
    {
        var target = GetTrashPath(path, type);
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        if (File.Exists(target))
        {
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
            target = Path.Combine(
                Path.GetDirectoryName(target)!,
                $"{Path.GetFileNameWithoutExtension(target)}_{stamp}{Path.GetExtension(target)}");
        }

        File.Move(path, target);
        Log.Information("Moved {Path} ({Original}) to trash: {Target}", path, originalPath, target);
    }

    /// <summary>
    /// Records a removed empty folder by creating it at the same place in the trash.
    /// </summary>
    /// <param name="folderPath">The folder in the destination.</param>
    /// <param name="type">Why the folder is removed.</param>
    public void CreateFolderMarker(string folderPath, TrashType type)
    {
        Directory.CreateDirectory(GetTrashPath(folderPath, type));
    }

    private string GetTrashPath(string path, TrashType type)
    {
        return Path.Combine(_trashRoot, type.ToString(), Path.GetRelativePath(_destinationRoot, path));
    }
}
