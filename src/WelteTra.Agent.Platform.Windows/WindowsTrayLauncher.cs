using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using WelteTra.Agent.Core.Abstractions;

namespace WelteTra.Agent.Platform.Windows;

/// <summary>From the service's session 0, starts the tray in the active console user's session when it isn't running there.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsTrayLauncher(string trayPath, ILogger<WindowsTrayLauncher> logger) : ITrayLauncher
{
    public bool EnsureRunning()
    {
        var session = NativeMethods.WTSGetActiveConsoleSessionId();
        if (session == NativeMethods.NoActiveSession)
            return false;
        var name = Path.GetFileNameWithoutExtension(trayPath);
        if (Process.GetProcessesByName(name).Any(p => { using (p) return p.SessionId == session; }))
            return true;

        if (!NativeMethods.WTSQueryUserToken(session, out var token))
        {
            logger.LogWarning("Không lấy được phiên người dùng {Session}: {Error}", session, Marshal.GetLastPInvokeError());
            return false;
        }
        IntPtr environment = IntPtr.Zero;
        try
        {
            NativeMethods.CreateEnvironmentBlock(out environment, token, false);
            var startup = new NativeMethods.StartupInfo { cb = Marshal.SizeOf<NativeMethods.StartupInfo>() };
            var desktop = Marshal.StringToHGlobalUni(@"winsta0\default");
            try
            {
                startup.lpDesktop = desktop;
                if (!NativeMethods.CreateProcessAsUser(token, trayPath, $"\"{trayPath}\"", IntPtr.Zero, IntPtr.Zero, false,
                        NativeMethods.CreateUnicodeEnvironment, environment, Path.GetDirectoryName(trayPath), ref startup, out var info))
                {
                    logger.LogWarning(new Win32Exception(Marshal.GetLastPInvokeError()), "Không mở được app khay {Path}", trayPath);
                    return false;
                }
                NativeMethods.CloseHandle(info.hThread);
                NativeMethods.CloseHandle(info.hProcess);
                return true;
            }
            finally
            {
                Marshal.FreeHGlobal(desktop);
            }
        }
        finally
        {
            if (environment != IntPtr.Zero)
                NativeMethods.DestroyEnvironmentBlock(environment);
            NativeMethods.CloseHandle(token);
        }
    }
}
