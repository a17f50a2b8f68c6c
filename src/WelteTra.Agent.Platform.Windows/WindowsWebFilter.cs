using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using WelteTra.Agent.Core.Abstractions;

namespace WelteTra.Agent.Platform.Windows;

/// <summary>
/// Blocked domains go to a marked section of the hosts file (when useHostsFile); private browsing and
/// the allow-only list go through the browsers' policy registry keys. An empty setting clears what
/// it set.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsWebFilter(bool useHostsFile, ILogger<WindowsWebFilter> logger) : IWebFilter
{
    private const string Begin = "# BEGIN WelteTra";
    private const string End = "# END WelteTra";
    private const string Chrome = @"SOFTWARE\Policies\Google\Chrome";
    private const string Edge = @"SOFTWARE\Policies\Microsoft\Edge";
    private const string Firefox = @"SOFTWARE\Policies\Mozilla\Firefox";

    private static readonly string HostsPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "drivers", "etc", "hosts");

    public async Task ApplyAsync(WebFilterSettings settings, CancellationToken ct = default)
    {
        if (useHostsFile)
            await WriteHostsAsync(settings.BlockedDomains, ct);
        SetDword(Chrome, "IncognitoModeAvailability", settings.DisablePrivateBrowsing ? 1 : null);
        SetDword(Edge, "InPrivateModeAvailability", settings.DisablePrivateBrowsing ? 1 : null);
        SetDword(Firefox, "DisablePrivateBrowsing", settings.DisablePrivateBrowsing ? 1 : null);
        foreach (var browser in new[] { Chrome, Edge })
        {
            // Allow-only: block every URL, then allow the listed domains.
            SetList(browser + @"\URLBlocklist", settings.AllowOnlyDomains is null ? [] : ["*"]);
            SetList(browser + @"\URLAllowlist", settings.AllowOnlyDomains ?? []);
        }
        logger.LogInformation("Đã áp dụng bộ lọc web: {Count} tên miền chặn", settings.BlockedDomains.Count);
    }

    private static async Task WriteHostsAsync(IReadOnlyList<string> domains, CancellationToken ct)
    {
        var lines = (await File.ReadAllLinesAsync(HostsPath, ct)).ToList();
        int begin = lines.IndexOf(Begin), end = lines.IndexOf(End);
        if (begin >= 0 && end > begin)
            lines.RemoveRange(begin, end - begin + 1);
        if (domains.Count > 0)
        {
            lines.Add(Begin);
            lines.AddRange(domains.SelectMany(d => new[] { $"0.0.0.0 {d}", $"0.0.0.0 www.{d}" }));
            lines.Add(End);
        }
        await File.WriteAllLinesAsync(HostsPath, lines, ct);
    }

    private static void SetDword(string keyPath, string name, int? value)
    {
        using var key = Registry.LocalMachine.CreateSubKey(keyPath);
        if (value is { } v)
            key.SetValue(name, v, RegistryValueKind.DWord);
        else
            key.DeleteValue(name, throwOnMissingValue: false);
    }

    private static void SetList(string keyPath, IReadOnlyList<string> values)
    {
        Registry.LocalMachine.DeleteSubKeyTree(keyPath, throwOnMissingSubKey: false);
        if (values.Count == 0)
            return;
        using var key = Registry.LocalMachine.CreateSubKey(keyPath);
        for (var i = 0; i < values.Count; i++)
            key.SetValue((i + 1).ToString(), values[i], RegistryValueKind.String);
    }
}
