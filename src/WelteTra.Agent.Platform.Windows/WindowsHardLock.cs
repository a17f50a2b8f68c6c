using System.Runtime.Versioning;

namespace WelteTra.Agent.Platform.Windows;

/// <summary>Locks the child's session from the service: disconnecting the console session brings back the sign-in screen.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsHardLock
{
    public static bool LockActiveConsoleSession()
    {
        var session = NativeMethods.WTSGetActiveConsoleSessionId();
        return session != NativeMethods.NoActiveSession
            && NativeMethods.WTSDisconnectSession(IntPtr.Zero, session, false);
    }
}
