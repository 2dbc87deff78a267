/*
 * Each test gets a store in a new temp directory, which `Dispose` deletes. The tests check round
 * trips, recovery from a broken file and cleanup of hand-edited values.
 */
namespace SpotStart.Tests;

public class SettingsStoreTests : IDisposable
{
    private readonly SettingsStore _store = new(Directory.CreateTempSubdirectory().FullName);
    private string SettingsFile => Path.Combine(_store.DirectoryPath, "settings.json");

    public void Dispose() => Directory.Delete(_store.DirectoryPath, true);

    [Fact]
    public void SavedSettings_LoadBack()
    {
        var tools = new ProgramFolder { Name = "Tools", AppIds = { "a", "b" }, AppOrder = ["b", "a"] };
        var editors = new ProgramFolder { Name = "Editors", ParentId = tools.Id };
        _store.Save(new LauncherSettings
        {
            ClickMode = ClickMode.DoubleClick,
            ShowTitleBar = false,
            Favorites = { "C:\\Apps\\Edit.exe" },
            CustomPrograms = [new CustomProgram("Edit", "C:\\Apps\\Edit.exe")],
            Folders = [tools, editors],
        });

        var loaded = _store.Load();

        // The click mode is saved by name. After loading, favorites and folder app ids match
        // ignoring case ("c:\\apps\\edit.EXE", "A").
        Assert.Contains("\"DoubleClick\"", File.ReadAllText(SettingsFile));
        Assert.Equal(ClickMode.DoubleClick, loaded.ClickMode);
        Assert.False(loaded.ShowTitleBar);
        Assert.Contains("c:\\apps\\edit.EXE", loaded.Favorites);
        Assert.Equal(new CustomProgram("Edit", "C:\\Apps\\Edit.exe"), Assert.Single(loaded.CustomPrograms));
        Assert.Equal([tools.Id, editors.Id], loaded.Folders.Select(f => f.Id));
        Assert.Equal(tools.Id, loaded.Folders[1].ParentId);
        Assert.Equal(["b", "a"], loaded.Folders[0].AppOrder);
        Assert.Contains("A", loaded.Folders[0].AppIds);
    }

    [Fact]
    public void BrokenFile_LoadsDefaultsAndIsLogged()
    {
        // Invalid JSON loads as defaults, and the log names the settings file.
        File.WriteAllText(SettingsFile, "{ not json");

        var loaded = _store.Load();

        Assert.Equal(ClickMode.SingleClick, loaded.ClickMode);
        Assert.Empty(loaded.Folders);
        Assert.Contains("settings.json", File.ReadAllText(Path.Combine(_store.DirectoryPath, "spotstart.log")));
    }

    [Fact]
    public void HandEditedFile_IsSanitized()
    {
        // Null favorites become empty. Null programs and programs with a null path are dropped, as
        // are blank-named folders and empty app ids. Names are trimmed, `AppOrder` keeps only ids
        // in `AppIds`, the a/b parent cycle is broken, and a missing parent becomes null.
        File.WriteAllText(SettingsFile, """
            {
              "Favorites": null,
              "CustomPrograms": [ null, { "Name": "Edit", "Path": null } ],
              "Folders": [
                { "Id": "a", "Name": " A ", "ParentId": "b", "AppIds": [ "x", "" ], "AppOrder": [ "y", "x" ] },
                { "Id": "b", "Name": "B", "ParentId": "a" },
                { "Id": "c", "Name": "C", "ParentId": "gone" },
                { "Id": "d", "Name": "  " }
              ]
            }
            """);

        var loaded = _store.Load();

        Assert.Empty(loaded.Favorites);
        Assert.Empty(loaded.CustomPrograms);
        Assert.Equal(["A", "B", "C"], loaded.Folders.Select(f => f.Name));
        Assert.Equal(["x"], loaded.Folders[0].AppIds);
        Assert.Equal(["x"], loaded.Folders[0].AppOrder);
        Assert.All(loaded.Folders, f => Assert.True(ProgramFolders.CanMove(loaded.Folders, f.Id, f.ParentId)));
        Assert.Null(loaded.Folders[2].ParentId);
        loaded.Favorites.Add("x");
        Assert.Contains("X", loaded.Favorites);
    }
}
