namespace WelteTra.Agent.Core.Activity;

/// <summary>
/// The window that has the user's attention: its process, window title, executable path and, for a
/// browser, the page URL.
/// </summary>
public sealed record ForegroundApp(
    string ProcessName,
    int ProcessId,
    string? WindowTitle,
    string? ExecutablePath,
    string? Url)
{
    public string NormalizedName => Normalize(ProcessName);

    /// <summary>The URL's host without a leading "www.", or null when there is no URL.</summary>
    public string? Domain =>
        Uri.TryCreate(Url, UriKind.Absolute, out var uri) ? NormalizeDomain(uri.Host) : null;

    /// <summary>Lowercase, without surrounding blanks or an ".exe" ending: "Minecraft.exe" gives "minecraft".</summary>
    public static string Normalize(string name)
    {
        var n = name.Trim().ToLowerInvariant();
        return n.EndsWith(".exe", StringComparison.Ordinal) ? n[..^4] : n;
    }

    public static string NormalizeDomain(string domain)
    {
        var d = domain.Trim().TrimEnd('.').ToLowerInvariant();
        return d.StartsWith("www.", StringComparison.Ordinal) ? d[4..] : d;
    }
}
