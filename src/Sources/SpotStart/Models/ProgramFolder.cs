/*
 * Folder record that nests under another folder through ParentId and holds app ids in a set
 * compared without regard to case.
 */
namespace SpotStart;

public sealed class ProgramFolder
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string? ParentId { get; set; }
    public HashSet<string> AppIds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<string> AppOrder { get; set; } = [];

    /// <summary>
    /// The set and the list are copied, so changing the copy's members leaves this folder's members
    /// untouched.
    /// </summary>
    public ProgramFolder Copy() => new()
    {
        Id = Id,
        Name = Name,
        ParentId = ParentId,
        AppIds = new HashSet<string>(AppIds, StringComparer.OrdinalIgnoreCase),
        AppOrder = AppOrder.ToList()
    };
}
