namespace SpotStart;

internal enum RemovalKind { FolderMember, Folder, Favorite, CustomProgram }

// One removal request from the menu editor: what kind of item, its
// identity, and for a folder member the folder that holds it.
internal sealed record MenuRemoval( RemovalKind Kind, string Id, string? FolderId = null );

internal static class MenuEdits
{
    internal static bool Remove( LauncherSettings settings, MenuRemoval target )
    {
        switch ( target.Kind )
        {
            case RemovalKind.FolderMember:
                // RemoveMember reports whether anything was removed.
                var holder = settings.Folders.FirstOrDefault( f => f.Id == target.FolderId );
                return holder is not null && ProgramFolders.RemoveMember( holder, target.Id );
            case RemovalKind.Folder:
                if ( !ProgramFolders.RemoveBranch( settings.Folders, target.Id )) return false;
                settings.FoldersInitialized = true;
                return true;
            case RemovalKind.Favorite:
                return settings.Favorites.Remove( target.Id );
            case RemovalKind.CustomProgram:
                // One request forgets the path: the entry itself, its star,
                // and its folder membership.
                if ( settings.CustomPrograms.RemoveAll( p =>
                    p.Path.Equals( target.Id, StringComparison.OrdinalIgnoreCase )) == 0 ) return false;
                settings.Favorites.Remove( target.Id );
                foreach ( var folder in settings.Folders )
                    ProgramFolders.RemoveMember( folder, target.Id );
                return true;
            default:
                return false;
        }
    }
}
