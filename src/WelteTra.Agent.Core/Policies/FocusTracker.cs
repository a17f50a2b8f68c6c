namespace WelteTra.Agent.Core.Policies;

/// <summary>
/// Focus mode's "exam page seen recently" detection — a sticky flag,
/// refreshed every time the observed page is still a whitelisted exam page,
/// so the hand-off between two consecutive exam pages doesn't drop focus.
/// </summary>
public sealed class FocusTracker
{
    private readonly TimeProvider _time;
    private long _lastSeenUtcTicks;

    public FocusTracker(TimeProvider time)
    {
        _time = time;
        StickyDuration = TimeSpan.FromMinutes(10);
    }

    /// <summary>Defaults to 10 minutes.</summary>
    public TimeSpan StickyDuration { get; set; }

    /// <summary>
    /// Records whether the focused page is a whitelisted exam page. false is
    /// never latched here, leaving <see cref="IsActive"/>'s sticky window as
    /// the cutoff instead.
    /// </summary>
    public void Observe(bool onExamPage)
    {
        // A non-exam page leaves the last timestamp in place, so focus stays on until the sticky
        // window lapses after the last exam page.
        if (!onExamPage) return;
        // Ticks are read and written with Interlocked so a tick on another thread never sees a
        // torn 64-bit value.
        Interlocked.Exchange(ref _lastSeenUtcTicks, _time.GetUtcNow().UtcTicks);
    }

    /// <summary>True while whitelisted pages have been seen recently.</summary>
    public bool IsActive
    {
        get
        {
            // Zero means no exam page was ever seen, so a fresh tracker is never active.
            long ticks = Interlocked.Read(ref _lastSeenUtcTicks);
            // The bound is inclusive: with the 10-minute default, a page seen exactly 10 minutes
            // ago still counts.
            return ticks != 0
                && (_time.GetUtcNow().UtcTicks - ticks) <= StickyDuration.Ticks;
        }
    }
}
