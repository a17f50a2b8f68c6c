using WelteTra.Agent.Core.Activity;

namespace WelteTra.Agent.Core.Policies;

/// <summary>
/// Everything one enforcement tick knows — assembled by the caller
/// (per-tick, from the trackers and the provider) and read by
/// <see cref="PolicyEngine"/>. Clocks, app info and usage all
/// arrive through arguments so the engine stays a pure function.
/// </summary>
public sealed record PolicyContext(
    DevicePolicy Policy,
    ForegroundApp App,
    AppCategory Category,
    TimeSpan GameTimeUsedToday,
    DateTime LocalNow,
    bool FocusDetectedLocally = false);
