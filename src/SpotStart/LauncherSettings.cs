namespace SpotStart;

public sealed class LauncherSettings
{
    public ClickMode ClickMode { get; set; }
    public bool ShowTitleBar { get; set; } = true;
    public bool ShowSearchBar { get; set; } = true;
    // Starred apps keyed by their identity.
    public HashSet<string> Favorites { get; set; } = new( StringComparer.OrdinalIgnoreCase );
    // Programs added by hand.
    public List<CustomProgram> CustomPrograms { get; set; } = [];
    // User-made folders shown on the Programs page.  Members are app
    // identities, so an app may live in any number of folders.
    public List<ProgramFolder> Folders { get; set; } = [];
    // Set once the folder tree has been saved or edited.
    public bool FoldersInitialized { get; set; }

    public LauncherSettings()
    {
    }
}
