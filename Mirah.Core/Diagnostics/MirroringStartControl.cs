namespace Mirah.Core.Diagnostics;

/// <summary>
/// Pauses and resumes an initial sync.
/// </summary>
public class MirroringStartControl
{
    private readonly ManualResetEventSlim _running = new(true);

    /// <summary>Pauses the sync at its next check.</summary>
    public void Pause() => _running.Reset();

    /// <summary>Lets a paused sync go on.</summary>
    public void Resume() => _running.Set();

    /// <summary>
    /// Blocks while the control is paused.
    /// </summary>
    /// <param name="cancellationToken">Cancels the wait with an <see cref="OperationCanceledException"/>.</param>
    public void WaitIfPaused(CancellationToken cancellationToken) => _running.Wait(cancellationToken);
}
