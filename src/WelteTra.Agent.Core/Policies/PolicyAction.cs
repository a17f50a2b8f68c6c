/*
 * Enumerates policy actions, numbered from Allow = 0 up to LockDevice = 3.
 */
namespace WelteTra.Agent.Core.Policies;

public enum PolicyAction
{
    Allow = 0,

    Warn = 1,

    Block = 2,

    LockDevice = 3,
}
