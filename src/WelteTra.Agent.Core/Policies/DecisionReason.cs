/*
 * Enumerates the reasons a policy decision can carry, with explicit numeric values starting at
 * None = 0.
 */
namespace WelteTra.Agent.Core.Policies;

public enum DecisionReason
{
    None = 0,

    RemoteLock = 1,

    FocusMode = 2,

    BlockedApp = 3,

    BlockedSchedule = 4,

    ScheduleStartingSoon = 5,

    GameQuotaExceeded = 6,

    GameQuotaNearlyExceeded = 7,

    StudyRequired = 8,

    StudyOnlyMode = 9,
}
