namespace Storage.Server.Contracts.Entities.Email;

/// <summary>
///     Порядок чего-либо (очерёдность).
/// </summary>
public sealed class ItemOrder
{
    /// <summary>
    /// Position of the item with this Id in a list.
    /// </summary>
    public long Id { get; set; }
    public int Order { get; set; }
}
