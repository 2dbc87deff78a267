namespace SpotStart;

// Reorders the programs inside one folder: the moved link is placed just
// before the link it was dropped on, or at the end when dropped on no link.
// Both links must still be visible members of the folder.
internal static class LinkMoves
{
    internal static bool TryMove( ProgramFolder folder, string id, string? beforeId, IEnumerable<AppEntry> apps )
    {
        var visible = ProgramFolders.Members( folder, apps );
        if ( !visible.Any( a => a.Id.Equals( id, StringComparison.OrdinalIgnoreCase )) ||
             ( beforeId is not null &&
               !visible.Any( a => a.Id.Equals( beforeId, StringComparison.OrdinalIgnoreCase ))))
            return false;                            // one of the two left
        if ( string.Equals( id, beforeId, StringComparison.OrdinalIgnoreCase ))
            return true;                             // dropped on itself
        var order = folder.AppOrder
            .Where( folder.AppIds.Contains )
            .Concat( visible.Select( a => a.Id ))
            .Concat( folder.AppIds.OrderBy( member => member, StringComparer.OrdinalIgnoreCase ))
            .Distinct( StringComparer.OrdinalIgnoreCase )
            .ToList();
        order.RemoveAll( member => member.Equals( id, StringComparison.OrdinalIgnoreCase ));
        var index = beforeId is null
            ? order.Count
            : order.FindIndex( member => member.Equals( beforeId, StringComparison.OrdinalIgnoreCase ));
        order.Insert( index, id );
        folder.AppOrder = order;
        return true;
    }
}
