namespace SpotStart;

public sealed class AppEntry
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Target { get; set; } = "";
    public string Source { get; set; } = "";
    // An ImageSource once loaded; typed object so the rules can run without the desktop runtime.
    public object? Icon { get; set; }
}
