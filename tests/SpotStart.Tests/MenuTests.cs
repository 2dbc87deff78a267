/*
 * Exercises the menu editor's model without the window: `MenuDraft` copying and validating
 * settings, `MenuEdits` removals, `FolderMoves` and `LinkMoves` reordering, and `FileImports`
 * adding dropped files. Helper entries default to the "Start menu" source.
 */
namespace SpotStart.Tests;

public class MenuTests
{
    private static AppEntry App(string id, string? source = null) => new() { Id = id, Name = id, Target = id, Source = source ?? "Start menu" };

    [Fact]
    public void MenuDraft_AppliesOnlyAValidTree()
    {
        var settings = new LauncherSettings { Folders = [new ProgramFolder { Name = "Games" }] };
        var draft = new MenuDraft(settings, []);
        draft.Settings.Folders.Add(new ProgramFolder { Name = " " });

        // A blank name fails first. " games " then clashes with "Games", so names are trimmed and
        // compared ignoring case under one parent. Neither failed apply changes `settings`.
        Assert.False(draft.TryApply(settings, out var error));
        Assert.Equal("Give every folder a name before saving.", error);
        draft.Settings.Folders[1].Name = " games ";
        Assert.False(draft.TryApply(settings, out error));
        Assert.Equal("Folders with the same parent need different names.", error);
        Assert.Single(settings.Folders);

        draft.Settings.Folders[1].Name = " Tools ";
        draft.Settings.Favorites.Add("x");
        draft.Settings.CustomPrograms.Add(new("X", "x"));
        // A valid apply copies trimmed folder names, favorites and added programs, and marks
        // folders initialized. The favorites set ignores case ("x" is found as "X"), and later
        // draft edits do not reach the applied settings.
        Assert.True(draft.TryApply(settings, out error));
        Assert.Null(error);
        Assert.Equal(["Games", "Tools"], settings.Folders.Select(f => f.Name));
        Assert.True(settings.FoldersInitialized);
        Assert.Contains("X", settings.Favorites);
        Assert.Single(settings.CustomPrograms);
        draft.Settings.Folders[0].Name = "Changed later";
        Assert.Equal("Games", settings.Folders[0].Name);
    }

    [Fact]
    public void MenuDraft_RefreshAppsKeepsAddedProgramsAndIcons()
    {
        var icon = new object();
        var installed = App("installed");
        installed.Icon = icon;
        var draft = new MenuDraft(new LauncherSettings(), [installed, App("old", "Added by you")]);
        draft.Settings.CustomPrograms.Add(new("New", "new"));

        // Entries whose Source is "Added by you" are rebuilt from the draft's custom programs, so
        // "old" goes and "new" appears. The installed entry keeps its icon object.
        draft.RefreshApps();

        Assert.Equal(["installed", "new"], draft.Apps.Select(a => a.Id).Order());
        Assert.Same(icon, draft.Apps.Single(a => a.Id == "installed").Icon);
    }

    [Fact]
    public void MenuEdits_RemoveEachKindAndReportWhenNothingWasRemoved()
    {
        var parent = new ProgramFolder { Name = "P", AppIds = { "path" }, AppOrder = ["path"] };
        var child = new ProgramFolder { Name = "C", ParentId = parent.Id, AppIds = { "app" } };
        var other = new ProgramFolder { Name = "O", AppIds = { "path" } };
        var settings = new LauncherSettings { Folders = [parent, child, other], Favorites = { "app", "path" }, CustomPrograms = [new("P", "PATH")] };

        // Removal ignores case, and a second removal of the same item returns false.
        Assert.True(MenuEdits.Remove(settings, new MenuRemoval(RemovalKind.FolderMember, "APP", child.Id)));
        Assert.Empty(child.AppIds);
        Assert.False(MenuEdits.Remove(settings, new MenuRemoval(RemovalKind.FolderMember, "app", child.Id)));
        Assert.True(MenuEdits.Remove(settings, new MenuRemoval(RemovalKind.Favorite, "App")));
        Assert.False(MenuEdits.Remove(settings, new MenuRemoval(RemovalKind.Favorite, "app")));

        // Removing an added program also removes its id from favorites, every folder's `AppIds`
        // and `AppOrder`.
        Assert.True(MenuEdits.Remove(settings, new MenuRemoval(RemovalKind.CustomProgram, "path")));
        Assert.Empty(settings.CustomPrograms);
        Assert.Empty(settings.Favorites);
        Assert.Empty(parent.AppOrder);
        Assert.All(settings.Folders, f => Assert.Empty(f.AppIds));
        Assert.False(MenuEdits.Remove(settings, new MenuRemoval(RemovalKind.CustomProgram, "path")));

        // Removing a folder takes its subfolder with it and marks folders initialized.
        Assert.True(MenuEdits.Remove(settings, new MenuRemoval(RemovalKind.Folder, parent.Id)));
        Assert.Equal([other], settings.Folders);
        Assert.True(settings.FoldersInitialized);
        Assert.False(MenuEdits.Remove(settings, new MenuRemoval(RemovalKind.Folder, parent.Id)));
    }

    [Fact]
    public void FolderMoves_MoveBeforeASiblingOrIntoAFolderAndRefuseBadDrops()
    {
        var a = new ProgramFolder { Name = "A" };
        var b = new ProgramFolder { Name = "B" };
        var c = new ProgramFolder { Name = "C", ParentId = b.Id };
        var folders = new List<ProgramFolder> { a, b, c };

        // A move before a sibling reorders the list. A move into a folder sets `ParentId` and puts
        // the folder last.
        Assert.True(FolderMoves.TryMove(folders, b.Id, new FolderDestination(null, a.Id), out var error));
        Assert.Equal([b, a, c], folders);
        Assert.True(FolderMoves.TryMove(folders, a.Id, new FolderDestination(b.Id), out error));
        Assert.Equal((b.Id, a), (a.ParentId, folders[^1]));

        // Refused moves: into a descendant, onto a name clash ignoring case ("c" against "C"),
        // before a folder that is not under the given parent, and for an unknown Id. None of them
        // change the order.
        Assert.False(FolderMoves.TryMove(folders, b.Id, new FolderDestination(c.Id), out error));
        Assert.Equal("A folder cannot move into itself or its subfolders.", error);
        a.Name = "c";
        Assert.False(FolderMoves.TryMove(folders, a.Id, new FolderDestination(b.Id, c.Id), out error));
        a.Name = "A";
        Assert.Equal("A folder with that name already exists there.", error);
        Assert.False(FolderMoves.TryMove(folders, a.Id, new FolderDestination(null, c.Id), out error));
        Assert.Equal("That drop location is no longer available.", error);
        Assert.False(FolderMoves.TryMove(folders, "gone", new FolderDestination(null), out error));
        Assert.Equal([b, c, a], folders);
    }

    [Fact]
    public void LinkMoves_PlaceALinkBeforeAnotherOrAtTheEnd()
    {
        var folder = new ProgramFolder { AppIds = { "a", "b", "c", "hidden" } };
        var apps = new[] { App("a"), App("b"), App("c") };

        // "c" before "a" gives c, a, b, and a null target moves to the end. Ids missing from the
        // catalog can neither move nor act as a target.
        Assert.True(LinkMoves.TryMove(folder, "c", "a", apps));
        Assert.Equal(["c", "a", "b"], ProgramFolders.Members(folder, apps).Select(a => a.Id));
        Assert.True(LinkMoves.TryMove(folder, "c", null, apps));
        Assert.Equal(["a", "b", "c"], ProgramFolders.Members(folder, apps).Select(a => a.Id));

        Assert.False(LinkMoves.TryMove(folder, "hidden", "a", apps));
        Assert.False(LinkMoves.TryMove(folder, "a", "hidden", apps));
        Assert.Equal(["a", "b", "c"], ProgramFolders.Members(folder, apps).Select(a => a.Id));
    }

    [Fact]
    public void FileImports_AddDroppedFilesOnce()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var known = Path.Combine(directory, "Known.lnk");
        var tool = Path.Combine(directory, "Tool.exe");
        File.WriteAllText(known, "");
        File.WriteAllText(tool, "");
        var settings = new LauncherSettings();
        var catalog = new[] { new AppEntry { Id = "known-id", Name = "Known", Target = known } };

        // Of five paths, the tool and the catalog shortcut are added, while the missing file and
        // the relative path are skipped. The copy with a trailing separator adds no third id. The
        // catalog match uses its catalog Id, and only the new file becomes a custom program, named
        // from its file name.
        var result = FileImports.Add(settings, catalog, [tool, known, tool + Path.DirectorySeparatorChar, Path.Combine(directory, "missing.exe"), "relative.exe"]);

        Assert.Equal((2, 2), (result.Added, result.Skipped));
        Assert.Equal([tool, "known-id"], result.Ids);
        Assert.Equal(FileImports.DefaultFolderName, result.Folder.Name);
        Assert.Equal([result.Folder], settings.Folders);
        Assert.Equal(new CustomProgram("Tool", tool), Assert.Single(settings.CustomPrograms));

        // Importing a file again still reports its Id but adds nothing.
        var again = FileImports.Add(settings, catalog, [tool], result.Folder);
        Assert.Equal(0, again.Added);
        Assert.Equal([tool], again.Ids);
        Assert.Single(settings.CustomPrograms);
        Directory.Delete(directory, true);
    }
}
