/*
 * Defines app categories and a classifier that maps a foreground app to one through a replaceable
 * catalog.
 */
namespace WelteTra.Agent.Core.Activity;

public enum AppCategory
{
    Unknown = 0,

    Study = 1,

    Game = 2,

    Browser = 3,

    Other = 4,

    System = 5,
}

public interface IAppCategoryClassifier
{
    AppCatalog Catalog
    {
        get;
    }

    AppCategory Classify(ForegroundApp app);

    void UpdateCatalog(AppCatalog catalog);
}
