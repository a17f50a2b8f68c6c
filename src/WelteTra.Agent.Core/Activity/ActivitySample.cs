namespace WelteTra.Agent.Core.Activity;

/// <summary>One foreground-window observation, taken on a fixed cadence.</summary>
public sealed record ActivitySample(
    DateTimeOffset At,
    ForegroundApp App,
    bool IsIdle);
