using System.Collections.Generic;

namespace WelteTra.Agent.Ipc;

/// <summary>What the tray shows: pairing, today's time, the modes in force and the rules behind them.</summary>
public sealed record AgentStatus(
    bool Paired,
    string? ChildName,
    bool EnforcementEnabled,
    int GameMinutesToday,
    int? AllowanceMinutes,
    int StudyMinutesToday,
    bool FocusModeActive,
    bool GameRequiresStudy,
    bool StudyGoalMetToday,
    string? StudyGoalProgress,
    bool PcLocked,
    bool ParentPinSet,
    bool ExtraTimePending,
    bool StudyOnlyActive,
    AgentRules? Rules);

/// <summary>The parent's rules in readable form (schedules already described as text).</summary>
public sealed record AgentRules(
    bool StudyOnlyMode,
    IReadOnlyList<string> StudyOnlySchedules,
    int? DailyGameMinutes,
    int GameBonusGrantedMinutesToday,
    IReadOnlyList<string> BlockedGameSchedules,
    bool GameRequiresStudy,
    IReadOnlyList<string> AllowedWebDomains,
    IReadOnlyList<string> BlockedDomains,
    IReadOnlyList<string> BlockedProcesses,
    bool DisablePrivateBrowsing);
