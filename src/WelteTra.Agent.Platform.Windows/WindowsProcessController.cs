using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using WelteTra.Agent.Core.Abstractions;

namespace WelteTra.Agent.Platform.Windows;

[SupportedOSPlatform("windows")]
public sealed class WindowsProcessController : IProcessController
{
    public IReadOnlyList<RunningProcess> GetRunningProcesses()
    {
        var running = new List<RunningProcess>();
        foreach (var p in Process.GetProcesses())
        {
            using (p)
            {
                try { running.Add(new RunningProcess(p.Id, p.ProcessName, p.SessionId, TryGetPath(p))); }
                catch (InvalidOperationException) { /* it exited meanwhile */ }
            }
        }
        return running;
    }

    public bool TryTerminate(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            process.Kill();
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception or NotSupportedException)
        {
            return false;
        }
    }

    // Protected and 32/64-bit mismatched processes can't be read: their path stays unknown.
    private static string? TryGetPath(Process p)
    {
        try { return p.MainModule?.FileName; }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException) { return null; }
    }
}
