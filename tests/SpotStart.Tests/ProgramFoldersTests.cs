/*
 * Checks folder setup on first use, member ordering and filtering, and the chain from the top
 * folder down. Helper Ids are lowercase names.
 */
namespace SpotStart.Tests;

public class ProgramFoldersTests
{
    private static AppEntry App(string name) => new() { Id = name.ToLowerInvariant(), Name = name, Target = name };

    [Fact]
    public void Initialize_FilesAppsByCategoryOnce()
    {
        var settings = new LauncherSettings();
        // An empty catalog sets nothing up. The first real catalog files apps by name into
        // category folders, and once folders are initialized, clearing them does not bring them
        // back.
        Assert.False(ProgramFolders.Initialize(settings, []));

        Assert.True(ProgramFolders.Initialize(settings, [App("Node.js"), App("OBS Studio"), App("Steam"), App("Calculator")]));

        string FolderOf(string id) => settings.Folders.Single(f => f.AppIds.Contains(id)).Name;
        Assert.Equal("Development", FolderOf("node.js"));
        Assert.Equal("Photo, video & audio", FolderOf("obs studio"));
        Assert.Equal("Games", FolderOf("steam"));
        Assert.Equal("Utilities", FolderOf("calculator"));
        Assert.True(settings.FoldersInitialized);

        settings.Folders.Clear();
        Assert.False(ProgramFolders.Initialize(settings, [App("Steam")]));
        Assert.Empty(settings.Folders);
    }

    [Fact]
    public void Members_FollowSavedOrderThenNameAndShowOnlyCatalogApps()
    {
        var folder = new ProgramFolder { AppIds = { "b", "c", "d", "gone" }, AppOrder = ["c", "gone"] };

        var members = ProgramFolders.Members(folder, [App("A"), App("D"), App("B"), App("C")]);

        // Saved order comes first (C); remaining members follow by name (B, D). "gone" is not in
        // the catalog and A is not in the folder, so both are left out.
        Assert.Equal(["C", "B", "D"], members.Select(a => a.Name));
    }

    [Fact]
    public void PathTo_GivesTheChainTopDownAndStopsOnACycle()
    {
        var top = new ProgramFolder { Name = "Top" };
        var middle = new ProgramFolder { Name = "Middle", ParentId = top.Id };
        var leaf = new ProgramFolder { Name = "Leaf", ParentId = middle.Id };
        Assert.Equal(["Top", "Middle", "Leaf"], ProgramFolders.PathTo([leaf, top, middle], leaf).Select(f => f.Name));

        // With a cycle added, the same chain still comes back instead of looping.
        top.ParentId = leaf.Id;
        Assert.Equal(["Top", "Middle", "Leaf"], ProgramFolders.PathTo([leaf, top, middle], leaf).Select(f => f.Name));
    }
}
