namespace Storage.Server.Controllers.Common;

/// <summary>
/// Answer that wraps a single item in <see cref="Item"/>.
/// </summary>
public class ItemResponse<T>
{
    public ItemResponse(T item)
    {
        Item = item;
    }

    /// <summary>
    /// The item answered.
    /// </summary>
    public T Item { get; set; }
}
