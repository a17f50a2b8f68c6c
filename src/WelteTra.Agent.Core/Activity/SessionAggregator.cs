namespace WelteTra.Agent.Core.Activity;

/// <summary>
/// Turns samples into sessions. The open session closes when the app (or a browser's domain)
/// changes, the user goes idle, two samples are further apart than the max gap, or it reaches the
/// max length. Idle time and gaps are not counted.
/// </summary>
public sealed class SessionAggregator
{
    private readonly IAppCategoryClassifier _classifier;
    private readonly TimeSpan _maxGap;
    private readonly TimeSpan _maxLength;
    private readonly Lock _gate = new();
    private OpenSession? _open;

    public SessionAggregator(IAppCategoryClassifier classifier, TimeSpan maxGap, TimeSpan maxLength)
    {
        _classifier = classifier;
        _maxGap = maxGap;
        _maxLength = maxLength;
    }

    /// <summary>Adds a sample; returns the sessions it closed (none or one).</summary>
    public IReadOnlyList<ActivitySession> Add(ActivitySample sample)
    {
        var closed = new List<ActivitySession>();
        lock (_gate)
        {
            if (_open is { } open)
            {
                // A gap or idleness ends the session at the last active sample; an app change or
                // the length cap ends it at this sample, where the next session starts.
                if (sample.At - open.Last > _maxGap || sample.IsIdle)
                    Close(open, open.Last, closed);
                else if (open.App.NormalizedName != sample.App.NormalizedName || open.App.Domain != sample.App.Domain
                    || sample.At - open.Start >= _maxLength)
                    Close(open, sample.At, closed);
                else
                    open.Last = sample.At;
            }
            if (_open is null && !sample.IsIdle)
                _open = new OpenSession(sample.App, _classifier.Classify(sample.App), sample.At);
        }
        return closed;
    }

    /// <summary>Closes the open session, if any (at the agent's stop).</summary>
    public ActivitySession? Flush()
    {
        var closed = new List<ActivitySession>();
        lock (_gate)
        {
            if (_open is { } open)
                Close(open, open.Last, closed);
        }
        return closed.FirstOrDefault();
    }

    /// <summary>How long the open session has lasted, when it is of the given category.</summary>
    public TimeSpan GetInProgressDuration(AppCategory category)
    {
        lock (_gate)
        {
            return _open is { } open && open.Category == category ? open.Last - open.Start : TimeSpan.Zero;
        }
    }

    private void Close(OpenSession open, DateTimeOffset end, List<ActivitySession> closed)
    {
        _open = null;
        if (end > open.Start)
            closed.Add(new ActivitySession(Guid.NewGuid(), open.Start, end, open.App.ProcessName,
                open.App.WindowTitle, open.Category, open.App.Domain));
    }

    private sealed class OpenSession(ForegroundApp app, AppCategory category, DateTimeOffset start)
    {
        public ForegroundApp App { get; } = app;
        public AppCategory Category { get; } = category;
        public DateTimeOffset Start { get; } = start;
        public DateTimeOffset Last { get; set; } = start;
    }
}
