namespace Storage.Server.Controllers.Models.Common;

/// <summary>
/// A pair of an id and the name (or value) that goes with it.
/// </summary>
public class BaseIdAndNameModel<TId, TName>
{
    public BaseIdAndNameModel(TId id, TName name)
    {
        Id = id;
        Name = name;
    }

    public TId Id { get; set; }

    public TName Name { get; set; }
}
