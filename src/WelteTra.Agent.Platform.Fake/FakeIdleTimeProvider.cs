using WelteTra.Agent.Core.Abstractions;

namespace WelteTra.Agent.Platform.Fake;

/// <summary>Idle giả — luôn 0: máy con luôn "đang dùng".</summary>
public sealed class FakeIdleTimeProvider : IIdleTimeProvider
{
    /// <summary>
    /// Zero idle time means any idle-based logic never triggers.
    /// </summary>
    public TimeSpan GetIdleTime() => TimeSpan.Zero;
}
