/*
 * Gives the Menu settings page detached copies of the folders, favorites and custom programs, so
 * edits stay out of the live settings until saved. Other fields keep their defaults and are never
 * written back. RefreshApps rebuilds the app list, and TryApply copies the draft out only if every
 * folder check passes.
 */
namespace SpotStart;

// Everything the Menu settings page edits, working copies grouped in one
// place.
internal sealed class MenuDraft
{
    internal LauncherSettings Settings { get; }
    internal List<AppEntry> Apps { get; private set; } = [];
    /// <summary>
    /// Kept so RefreshApps with no argument can rebuild from the last catalog.
    /// </summary>
    private IReadOnlyList<AppEntry> _catalog;

    internal MenuDraft( LauncherSettings settings, IReadOnlyList<AppEntry> catalog )
    {
        Settings = new LauncherSettings
        {
            Folders = settings.Folders.Select( f => f.Copy()).ToList(),
            FoldersInitialized = settings.FoldersInitialized,
            Favorites = new HashSet<string>( settings.Favorites, StringComparer.OrdinalIgnoreCase ),
            CustomPrograms = settings.CustomPrograms.ToList()
        };
        _catalog = catalog;
        RefreshApps( catalog );
    }

    internal void RefreshApps( IReadOnlyList<AppEntry>? catalog = null )
    {
        _catalog = catalog ?? _catalog;
        // Maps each Id to its first non-null icon across the catalog and the current Apps, so a
        // rebuild keeps icons that were already loaded.
        var loaded = _catalog.Concat( Apps )
            .GroupBy( a => a.Id, StringComparer.OrdinalIgnoreCase )
            .ToDictionary( g => g.Key, g => g.FirstOrDefault( a => a.Icon is not null )?.Icon, StringComparer.OrdinalIgnoreCase );
        // Catalog entries marked "Added by you" are dropped, so hand-added programs come only from
        // the draft's CustomPrograms.
        Apps = AppCatalog.MergeCustom(
            _catalog.Where( a => a.Source != "Added by you" ),
            Settings.CustomPrograms );
        foreach ( var app in Apps )
            if ( app.Icon is null && loaded.TryGetValue( app.Id, out var icon ))
                app.Icon = icon;
    }

    // Structural validation comes from the same functions the folder
    // engine uses, so the page cannot accept something the rest of the
    // launcher would refuse.
    internal bool TryApply( LauncherSettings destination, out string? error )
    {
        // Checks run in order and only the first failing message is reported.
        error = Settings.Folders.Any( f => string.IsNullOrWhiteSpace( f.Name ))
            ? "Give every folder a name before saving."
            : !ProgramFolders.HaveUniqueSiblingNames( Settings.Folders )
                ? "Folders with the same parent need different names."
                : Settings.Folders.Any( f => !ProgramFolders.CanMove(
                      Settings.Folders, f.Id, f.ParentId ))
                    ? "A folder cannot be inside itself or one of its subfolders."
                    : null;
        if ( error is not null ) return false;
        destination.Folders = Settings.Folders.Select( f =>
        {
            var saved = f.Copy();
            // Only the saved copies are trimmed; the draft keeps the names as typed.
            saved.Name = saved.Name.Trim();
            return saved;
        }).ToList();
        destination.FoldersInitialized = true;
        destination.CustomPrograms = Settings.CustomPrograms.ToList();
        destination.Favorites = new HashSet<string>( Settings.Favorites, StringComparer.OrdinalIgnoreCase );
        return true;
    }
}
