namespace Mirah.Core.Diagnostics;

/// <summary>
/// Holds what the program is doing now, for diagnostics.
/// </summary>
public static class DiagnosticContext
{
    /// <summary>Gets or sets the current step, such as "ui:start-all-mirroring".</summary>
    public static string? CurrentStep { get; set; }
}
