namespace SpotStart;

public static class AppSearch
{
    // Spaces and punctuation stay: category words such as "node.js" and "obs studio" hold them.
    public static string Normalize(string text) => text.Trim().ToLowerInvariant();

    public static IReadOnlyList<AppEntry> Filter(IEnumerable<AppEntry> apps, string query)
    {
        var words = Normalize(query);
        return apps.Where(a => Normalize(a.Name).Contains(words, StringComparison.Ordinal)).ToList();
    }
}
