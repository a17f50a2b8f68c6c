using WelteTra.Agent.Core.Abstractions;

namespace WelteTra.Agent.Platform.Fake;

/// <summary>Khởi chạy tray GIẢ — không làm gì (tray chỉ có trên Windows).</summary>
public sealed class FakeTrayLauncher : ITrayLauncher
{
    /// <summary>
    /// Always false: no tray is started, so callers see it as not running.
    /// </summary>
    public bool EnsureRunning() => false;
}
