using WelteTra.Agent.Core.Policies;

namespace WelteTra.Agent.Core.Activity;

/// <summary>
/// The name lists the classifier reads: the built-in ones plus what the parent added in the policy.
/// Additions only: a policy can never remove a built-in entry.
/// </summary>
public sealed record AppCatalog(
    IReadOnlySet<string> Games,
    IReadOnlySet<string> StudyApps,
    IReadOnlySet<string> StudyDomains,
    IReadOnlySet<string> Browsers,
    IReadOnlySet<string> SystemProcesses)
{
    public static AppCatalog BuiltIn { get; } = new(
        Names(["minecraft", "robloxplayerbeta", "leagueoflegends", "valorant", "fortniteclient-win64-shipping",
            "genshinimpact", "csgo", "cs2", "dota2", "pubg", "freefire", "gta5", "steam", "epicgameslauncher"]),
        Names(DevicePolicy.DefaultFocusAllowedProcesses.Concat(["geogebra", "scratch", "onenote", "teams", "zoom"])),
        Domains(["weltetra.vn", "weltetra.example", "wikipedia.org", "khanacademy.org", "hocmai.vn", "vietjack.com"]),
        Names(["chrome", "msedge", "firefox", "opera", "brave", "browser", "iexplore"]),
        Names(["explorer", "dwm", "lockapp", "logonui", "searchhost", "searchapp", "shellexperiencehost",
            "startmenuexperiencehost", "systemsettings", "taskmgr", "weltetra.agent.tray"]));

    /// <summary>The built-in lists plus the policy's ExtraGames, ExtraStudyApps and ExtraStudyDomains.</summary>
    public static AppCatalog ForPolicy(DevicePolicy policy) => BuiltIn with
    {
        Games = Names(BuiltIn.Games.Concat(policy.ExtraGames)),
        StudyApps = Names(BuiltIn.StudyApps.Concat(policy.ExtraStudyApps)),
        StudyDomains = Domains(BuiltIn.StudyDomains.Concat(policy.ExtraStudyDomains)),
    };

    /// <summary>True for a study domain itself or any of its subdomains.</summary>
    public bool IsStudyDomain(string? domain) =>
        domain is not null && StudyDomains.Any(d => domain == d || domain.EndsWith("." + d, StringComparison.Ordinal));

    private static HashSet<string> Names(IEnumerable<string> names) =>
        names.Select(ForegroundApp.Normalize).Where(n => n.Length > 0).ToHashSet();

    private static HashSet<string> Domains(IEnumerable<string> domains) =>
        domains.Select(ForegroundApp.NormalizeDomain).Where(d => d.Length > 0).ToHashSet();
}
