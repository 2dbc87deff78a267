/*
 * Runs three named checks on a worker thread and returns an exit code of 0 when every check passes
 * and 1 otherwise. The save-and-load check uses a scratch store in a new subdirectory that is
 * removed afterward, while results go to the log of the store at the given directory.
 */
using System.IO;

namespace SpotStart;

// The launcher's own checks for --self-test, run on a scratch store inside the data directory.
internal static class SelfTests
{
    public static Task<int> RunAsync(string directory) => Task.Run(() =>
    {
        var log = new SettingsStore(directory);
        // A fresh GUID-named subdirectory keeps the test's settings.json away from the real one
        // beside the log.
        var scratch = new SettingsStore(Path.Combine(directory, "self-test-" + Guid.NewGuid().ToString("N")));
        var checks = new (string Name, Func<bool> Passes)[]
        {
            ("settings survive save and load", () => SurvivesSaveAndLoad(scratch)),
            ("a folder can't move into its own subfolder", RefusesMoveIntoSubfolder),
            ("a known app is filed by category", FilesByCategory),
        };
        var failed = 0;
        foreach (var (name, passes) in checks)
        {
            bool passed;
            try
            {
                // A check that throws is logged with its stack trace and counted as failed, so the
                // remaining checks still run.
                passed = passes();
            }
            catch (Exception ex)
            {
                log.Log(ex.ToString());
                passed = false;
            }
            log.Log($"Self-test {(passed ? "passed" : "failed")}: {name}");
            failed += passed ? 0 : 1;
        }
        try
        {
            // Recursive delete; if it fails, only a log line is written and the exit code is
            // unchanged.
            Directory.Delete(scratch.DirectoryPath, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            log.Log($"Couldn't remove {scratch.DirectoryPath}: {ex.Message}");
        }
        return failed == 0 ? 0 : 1;
    });

    private static bool SurvivesSaveAndLoad(SettingsStore store)
    {
        var parent = new ProgramFolder { Name = "Tools" };
        var child = new ProgramFolder { Name = "Editors", ParentId = parent.Id, AppIds = { @"C:\Tools\edit.exe" } };
        var settings = new LauncherSettings
        {
            ClickMode = ClickMode.DoubleClick,
            Favorites = { @"C:\Tools\edit.exe" },
            CustomPrograms = [new CustomProgram("Editor", @"C:\Tools\edit.exe")],
            Folders = [parent, child],
        };
        store.Save(settings);
        var loaded = store.Load();
        // The Favorites lookup with different case passes only because Load rebuilds the set with
        // OrdinalIgnoreCase, since JSON stores no comparer.
        return loaded.ClickMode == ClickMode.DoubleClick
            && loaded.Favorites.Contains(@"c:\tools\EDIT.exe")
            && loaded.CustomPrograms.SequenceEqual(settings.CustomPrograms)
            && loaded.Folders.Any(f => f.Id == child.Id && f.ParentId == parent.Id && f.AppIds.Contains(@"C:\Tools\edit.exe"));
    }

    private static bool RefusesMoveIntoSubfolder()
    {
        var parent = new ProgramFolder { Name = "Tools" };
        var child = new ProgramFolder { Name = "Editors", ParentId = parent.Id };
        var folders = new List<ProgramFolder> { parent, child };
        // Passes only if the move is refused, an error is reported, and the parent stays at the
        // root with ParentId still null.
        return !FolderMoves.TryMove(folders, parent.Id, new FolderDestination(child.Id), out var error)
            && error is not null && parent.ParentId is null;
    }

    private static bool FilesByCategory()
    {
        var settings = new LauncherSettings();
        var app = new AppEntry { Id = "code", Name = "Visual Studio Code", Target = "code" };
        // Single throws when zero or several folders hold the app, and the caller's catch counts
        // that as a failure.
        return ProgramFolders.Initialize(settings, [app])
            && settings.Folders.Single(f => f.AppIds.Contains(app.Id)).Name == "Development";
    }
}
