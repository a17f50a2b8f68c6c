namespace WelteTra.Agent.Service.Hosting;

/// <summary>Signals that a sync should run immediately instead of waiting for its timeout.</summary>
public sealed class SyncSignal
{
    /// <summary>
    /// Maximum count of one makes repeated requests collapse into a single pending wake-up.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);

    /// <summary>
    /// Request an immediate sync; coalesces into a single pass if one is already pending.
    /// </summary>
    public void Request()
    {
        // Releasing when a request is already pending throws; swallowing that is how duplicate
        // requests coalesce.
        try
        {
            _signal.Release();
        }
        catch (SemaphoreFullException) { }
    }

    /// <summary>
    /// Wait until either a sync is requested or the timeout elapses.
    /// </summary>
    /// <param name="timeout">The maximum time to wait.</param>
    /// <param name="ct">Cancellation token that aborts the wait.</param>
    /// <returns><c>true</c> if a sync was requested, otherwise <c>false</c> on timeout.</returns>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        // Consumes the pending request, if any, so the next wait blocks again; cancellation
        // surfaces as an exception, not false.
        return _signal.WaitAsync(timeout, ct);
    }
}
