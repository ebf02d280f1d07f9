namespace Storage.Server.Services.Common;

/// <summary>
/// One value of a list filter: its id, its name and how many items it matches.
/// </summary>
public sealed class ListFilterItemValue
{
    public long Id { get; set; }

    public string Name { get; set; }

    public long Count { get; set; }
}
