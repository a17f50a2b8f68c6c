namespace WelteTra.Agent.Core.Activity;

/// <summary>Classifies by process name against the current catalog; a browser on a study domain counts as Study.</summary>
public sealed class AppCategoryClassifier : IAppCategoryClassifier
{
    private volatile AppCatalog _catalog = AppCatalog.BuiltIn;

    public AppCatalog Catalog => _catalog;

    public void UpdateCatalog(AppCatalog catalog) => _catalog = catalog;

    public AppCategory Classify(ForegroundApp app)
    {
        var catalog = _catalog;
        var name = app.NormalizedName;
        if (name.Length == 0)
            return AppCategory.Unknown;
        if (catalog.SystemProcesses.Contains(name))
            return AppCategory.System;
        if (catalog.Games.Contains(name))
            return AppCategory.Game;
        if (catalog.StudyApps.Contains(name))
            return AppCategory.Study;
        if (catalog.Browsers.Contains(name))
            return catalog.IsStudyDomain(app.Domain) ? AppCategory.Study : AppCategory.Browser;
        return AppCategory.Other;
    }
}
