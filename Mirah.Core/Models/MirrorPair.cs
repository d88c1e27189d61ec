namespace Mirah.Core.Models;

/// <summary>
/// A source folder mirrored into a destination folder.
/// </summary>
public class MirrorPair
{
    /// <summary>Gets or sets the stored id.</summary>
    public int Id { get; set; }

    /// <summary>Gets or sets the source folder.</summary>
    public string SourcePath { get; set; } = string.Empty;

    /// <summary>Gets or sets the folder the user picked; the mirror goes into a subfolder named after the source.</summary>
    public string DestinationPath { get; set; } = string.Empty;

    /// <summary>Gets or sets whether synced files are committed and pushed with git.</summary>
    public bool GitAutoSync { get; set; }

    /// <summary>Gets the source folder's name.</summary>
    public string DisplayName => Path.GetFileName(SourcePath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));

    /// <summary>Gets or sets whether the pair is syncing or watching.</summary>
    public bool IsRunning { get; set; }

    /// <summary>Gets or sets the name of the running pair that blocks this one.</summary>
    public string? BlockedByName { get; set; }

    /// <summary>Gets whether another running pair mirrors into the same folder.</summary>
    public bool IsBlocked => !string.IsNullOrEmpty(BlockedByName);
}
