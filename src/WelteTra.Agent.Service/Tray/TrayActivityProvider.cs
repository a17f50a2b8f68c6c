using WelteTra.Agent.Core.Abstractions;
using WelteTra.Agent.Core.Activity;

namespace WelteTra.Agent.Service.Tray;

/// <summary>
/// The foreground app and idle time as the tray last reported them from the child's session (the
/// service in session 0 can't see them itself). Only a fresh report counts.
/// </summary>
public sealed class TrayActivityProvider(TrayHub hub) : IForegroundAppProvider, IIdleTimeProvider
{
    private static readonly TimeSpan MaxReportAge = TimeSpan.FromSeconds(15);

    public ForegroundApp? GetForegroundApp() =>
        hub.GetLatestReport(MaxReportAge) is { } r
            ? new ForegroundApp(r.ProcessName, r.ProcessId, r.WindowTitle, r.ExecutablePath, r.Url)
            : null;

    public TimeSpan GetIdleTime() =>
        hub.GetLatestReport(MaxReportAge) is { } r ? TimeSpan.FromSeconds(r.IdleSeconds) : TimeSpan.Zero;
}
