using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using WelteTra.Agent.Core.Abstractions;

namespace WelteTra.Agent.Platform.Windows;

/// <summary>Starts the downloaded installer silently, detached from the service it replaces.</summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsInstallerRunner(ILogger<WindowsInstallerRunner> logger) : IInstallerRunner
{
    public bool Launch(string installerPath)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo(installerPath, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(installerPath),
            });
            return process is not null;
        }
        catch (Exception ex) when (ex is Win32Exception or InvalidOperationException or FileNotFoundException)
        {
            logger.LogError(ex, "Không chạy được bộ cài {Path}", installerPath);
            return false;
        }
    }
}
