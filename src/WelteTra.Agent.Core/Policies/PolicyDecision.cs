/*
 * Carries the outcome of one policy evaluation: an action, the reason for it, and optionally how
 * much time remains.
 */
namespace WelteTra.Agent.Core.Policies;

/// <summary>Return value of <see cref="PolicyEngine.Evaluate"/>.</summary>
public sealed record PolicyDecision(
    PolicyAction Action,
    DecisionReason Reason,
    TimeSpan? Remaining = null)
{
    /// <summary>
    /// A single shared instance for the permissive case, with reason None and Remaining left null.
    /// </summary>
    public static PolicyDecision Allow { get; } = new(PolicyAction.Allow, DecisionReason.None);
}
