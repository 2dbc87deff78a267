/*
 * Keeps launcher apps in a tree of named folders stored in the settings, and keeps that tree
 * consistent. Initialize seeds the folders once by matching keywords in normalised app names, and
 * Sanitize repairs a loaded folder list by fixing names, ids, app lists and broken or cyclic
 * parent links. Children, PathTo and InTreeOrder read the ParentId links, while CanMove,
 * RemoveBranch and UniqueName guard edits. Folder ids are compared ignoring case throughout.
 */
namespace SpotStart;

public static class ProgramFolders
{
    // First-match wins, so the order of the categories decides where an app lands.
    private static readonly (string Name, string[] Match)[] Categories =
    [
        ("Design & CAD",        ["solidworks", "autodesk", "fusion", "blender", "3dexperience", "cura", "prusaslicer", "bambu", "freecad", "sketchup", "rhino", "onshape"]),
        ("Photo, video & audio", ["adobe", "photos", "paint", "gimp", "inkscape", "canva", "affinity", "davinci", "obs studio", "media", "vlc", "music", "audacity", "spotify", "clipchamp"]),
        ("Internet & communication", ["chrome", "edge", "firefox", "brave", "opera", "discord", "slack", "teams", "zoom", "filezilla", "whatsapp", "telegram"]),
        ("Development",         ["visual studio", "code", "git", "python", "powershell", "terminal", "docker", "node.js", "jetbrains", "notepad++"]),
        ("Office & notes",      ["office", "word", "excel", "powerpoint", "outlook", "onenote", "notepad", "acrobat", "reader", "calendar", "mail", "to do", "libreoffice", "obsidian", "notion"]),
        ("Games",               ["steam", "xbox", "epic games", "gog", "game", "battle.net", "minecraft"]),
        ("Utilities",           []),
    ];

    /// Fills the folders once: by role for anything recognisable, Utilities for the
    /// rest. Guarded by a flag so removing a folder never refills it later.
    public static bool Initialize(LauncherSettings settings, IReadOnlyList<AppEntry> apps)
    {
        // With no apps yet, nothing changes and the flag stays unset, so a later call with apps
        // can still seed the folders.
        if (settings.FoldersInitialized || apps.Count == 0)
        {
            return false;
        }
        // Folders that already exist are kept untouched, but the flag is still set below, so
        // seeding is skipped for good.
        if (settings.Folders.Count == 0)
        {
            // Folders are created in Categories order, so the index found below addresses the
            // matching folder.
            settings.Folders = Categories.Select(c => new ProgramFolder { Name = c.Name }).ToList();
            foreach (var entry in apps)
            {
                var name = AppSearch.Normalize(entry.Name);
                // For example, a normalised name containing both "adobe" and "acrobat" lands in
                // Photo, video & audio, because that category comes before Office & notes.
                var index = Array.FindIndex(Categories, c => c.Match.Any(w => name.Contains(w, StringComparison.Ordinal)));
                // An index of -1 means no keyword matched, and the app falls back to the last
                // folder, Utilities, whose empty keyword list can never match.
                settings.Folders[index < 0 ? Categories.Length - 1 : index].AppIds.Add(entry.Id);
            }
        }
        settings.FoldersInitialized = true;
        return true;
    }

    public static IReadOnlyList<AppEntry> Members(ProgramFolder folder, IEnumerable<AppEntry> apps)
    {
        // Duplicates are dropped before numbering so ToDictionary sees each id once, and the first
        // occurrence keeps its position: AppOrder [b, a, b] gives b=0 and a=1.
        var positions = folder.AppOrder.Distinct(StringComparer.OrdinalIgnoreCase)
            .Select((id, index) => (id, index))
            .ToDictionary(p => p.id, p => p.index, StringComparer.OrdinalIgnoreCase);
        // Members missing from AppOrder get int.MaxValue, so they follow the ordered ones, sorted
        // by name.
        return apps.Where(a => folder.AppIds.Contains(a.Id))
            .OrderBy(a => positions.GetValueOrDefault(a.Id, int.MaxValue))
            .ThenBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    public static bool RemoveMember(ProgramFolder folder, string id)
    {
        // AppOrder is purged only when the id was really a member, which keeps AppOrder a subset
        // of AppIds, as Sanitize also requires.
        if (!folder.AppIds.Remove(id))
        {
            return false;
        }
        folder.AppOrder.RemoveAll(member => member.Equals(id, StringComparison.OrdinalIgnoreCase));
        return true;
    }

    /// <summary>
    /// A null parentId selects the root folders, since string.Equals treats two nulls as equal.
    /// </summary>
    public static IReadOnlyList<ProgramFolder> Children(IEnumerable<ProgramFolder> folders, string? parentId) =>
        folders.Where(f => string.Equals(f.ParentId, parentId, StringComparison.OrdinalIgnoreCase)).ToList();

    // Ancestor chain top-down, for the breadcrumb. The set guards against a cycle
    // that a hand-edited config file could introduce.
    public static IReadOnlyList<ProgramFolder> PathTo(IEnumerable<ProgramFolder> folders, ProgramFolder folder)
    {
        // ToDictionary throws on ids that differ only in case, so the list needs unique ids, which
        // Sanitize provides.
        var byId = folders.ToDictionary(f => f.Id, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var chain = new List<ProgramFolder>();
        // The walk stops at a root, at a parent id with no folder, or at a repeated id, and the
        // reverse afterwards puts the topmost ancestor first and the folder itself last.
        for (ProgramFolder? current = folder; current != null && seen.Add(current.Id);
             current = current.ParentId != null && byId.TryGetValue(current.ParentId, out var parent) ? parent : null)
        {
            chain.Add(current);
        }
        chain.Reverse();
        return chain;
    }

    public static IReadOnlyList<ProgramFolder> InTreeOrder(IEnumerable<ProgramFolder> folders)
    {
        var all = folders.ToList();
        var ordered = new List<ProgramFolder>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // This is a depth-first pre-order walk, and children are pushed in reverse so they pop in
        // list order; a folder whose ParentId names no folder is never reached from the roots.
        var stack = new Stack<ProgramFolder>(Children(all, null).Reverse());
        while (stack.TryPop(out var folder))
        {
            if (!seen.Add(folder.Id))
            {
                continue; // guards against cycles from a hand-edited config
            }
            ordered.Add(folder);
            foreach (var child in Children(all, folder.Id).Reverse())
            {
                stack.Push(child);
            }
        }
        return ordered;
    }

    // True when `id` may become a child of `parentId`: never inside itself or a
    // descendant (which would create a cycle), and both folders really exist.
    public static bool CanMove(IEnumerable<ProgramFolder> folders, string id, string? parentId)
    {
        // The walk climbs from the proposed parent. With B under A, moving A under B visits B,
        // then A, which is already in the set, so the method returns false. A null parentId means
        // a move to the root.
        var byId = folders.ToDictionary(f => f.Id, StringComparer.OrdinalIgnoreCase);
        if (!byId.ContainsKey(id))
        {
            return false;
        }
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { id };
        while (parentId != null)
        {
            if (!visited.Add(parentId))
            {
                return false; // walking the parent chain found `id` or a cycle
            }
            if (!byId.TryGetValue(parentId, out var parent))
            {
                return false;
            }
            parentId = parent.ParentId;
        }
        return true;
    }

    public static bool RemoveBranch(IList<ProgramFolder> folders, string id)
    {
        if (!folders.Any(f => f.Id.Equals(id, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }
        var doomed = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { id };
        // Passes repeat until one adds nothing, so every descendant is found whatever order the
        // list is in.
        bool grew;
        do
        {
            grew = false;
            foreach (var folder in folders)
            {
                if (folder.ParentId != null && doomed.Contains(folder.ParentId))
                {
                    grew |= doomed.Add(folder.Id);
                }
            }
        } while (grew);
        // Removing from the end keeps the indices not yet visited from shifting.
        for (var i = folders.Count - 1; i >= 0; i--)
        {
            if (doomed.Contains(folders[i].Id))
            {
                folders.RemoveAt(i);
            }
        }
        return true;
    }

    public static string UniqueName(IEnumerable<ProgramFolder> folders, string? parentId, string name = "New folder")
    {
        var siblings = Children(folders, parentId);
        var candidate = name;
        var n = 2;
        // Only siblings under the same parent are compared: if "New folder" and "New folder 2"
        // exist, the result is "New folder 3".
        while (siblings.Any(f => f.Name.Equals(candidate, StringComparison.OrdinalIgnoreCase)))
        {
            candidate = $"{name} {n++}";
        }
        return candidate;
    }

    public static bool HaveUniqueSiblingNames(IEnumerable<ProgramFolder> folders) =>
        folders.GroupBy(f => f.ParentId ?? "", StringComparer.OrdinalIgnoreCase)
            .All(group => group.Select(f => f.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() == group.Count());

    // Untrusted config. Also migrates flat folders (no ParentId/AppOrder) unchanged,
    // drops parents that do not exist and any cycle, and normalises app ordering.
    public static List<ProgramFolder> Sanitize(IEnumerable<ProgramFolder> folders)
    {
        var seenIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var cleaned = new List<ProgramFolder>();
        foreach (var folder in folders ?? [])
        {
            if (folder == null || string.IsNullOrWhiteSpace(folder.Name))
            {
                continue;
            }
            folder.Name = folder.Name.Trim();
            // When two folders share an id, the first keeps it and each later one gets a fresh
            // GUID.
            if (string.IsNullOrWhiteSpace(folder.Id) || !seenIds.Add(folder.Id))
            {
                folder.Id = Guid.NewGuid().ToString("N");
                seenIds.Add(folder.Id);
            }
            folder.AppIds = new HashSet<string>((folder.AppIds ?? []).Where(id => !string.IsNullOrWhiteSpace(id)), StringComparer.OrdinalIgnoreCase);
            // The order list keeps only non-blank ids that are still members, each listed once.
            folder.AppOrder = (folder.AppOrder ?? []).Where(id => !string.IsNullOrWhiteSpace(id) && folder.AppIds.Contains(id))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            cleaned.Add(folder);
        }
        var byId = cleaned.ToDictionary(f => f.Id, StringComparer.OrdinalIgnoreCase);
        foreach (var folder in cleaned)
        {
            // A parent link takes the parent's stored id casing, or becomes null when no such
            // folder exists.
            folder.ParentId = folder.ParentId != null && byId.TryGetValue(folder.ParentId, out var parent) ? parent.Id : null;
        }
        // The Where runs lazily, so each check sees the parents already cleared: in a cycle A→B→A,
        // detaching A makes B under A valid, and B stays A's child.
        foreach (var folder in cleaned.Where(f => !CanMove(cleaned, f.Id, f.ParentId)))
        {
            folder.ParentId = null;
        }
        return cleaned;
    }
}
