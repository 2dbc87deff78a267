/*
 * Checks how user-added programs merge into the catalog and how name search matches, using entries
 * whose Id and Target default to the name.
 */
namespace SpotStart.Tests;

public class CatalogTests
{
    private static AppEntry App(string name, string? id = null) => new() { Id = id ?? name, Name = name, Target = id ?? name };

    [Fact]
    public void MergeCustom_AddsEachNewPathOnceSortedByName()
    {
        // Custom paths that match a catalog Id or an earlier custom path ignoring case are
        // dropped, as are ones with a blank name or an empty path. The result is sorted by name.
        var merged = AppCatalog.MergeCustom(
            [App("Zoom", "C:\\Zoom.lnk"), App("Edge", "C:\\Edge.lnk")],
            [new("Beta", "C:\\beta.exe"), new("Zoom again", "c:\\zoom.LNK"), new("Beta twice", "C:\\BETA.exe"), new(" ", "C:\\blank.exe"), new("No path", "")]);

        Assert.Equal(["Beta", "Edge", "Zoom"], merged.Select(a => a.Name));
        var added = merged[0];
        Assert.Equal(("C:\\beta.exe", "C:\\beta.exe", "Added by you"), (added.Id, added.Target, added.Source));
    }

    [Fact]
    public void Search_MatchesAnyPartOfTheNameIgnoringCase()
    {
        var apps = new[] { App("Visual Studio Code"), App("Notepad++"), App("Paint") };

        // "  STUDIO c" becomes "studio c", which matches because spaces are kept. "pad+" matches
        // because punctuation is kept.
        Assert.Equal(["Visual Studio Code"], AppSearch.Filter(apps, "  STUDIO c").Select(a => a.Name));
        Assert.Equal(["Notepad++"], AppSearch.Filter(apps, "pad+").Select(a => a.Name));
        Assert.Empty(AppSearch.Filter(apps, "word"));
    }
}
