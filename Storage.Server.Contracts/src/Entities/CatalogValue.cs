/*
 * Carries a named catalog entry with an id, a count, an optional removable flag and an optional
 * type.
 */
namespace Storage.Server.Contracts.Entities;

public sealed class CatalogValue
{
    public string Name { get; set; }

    public long Id { get; set; }

    public int Count { get; set; }

    public bool? IsRemovable { get; set; }

    public int? Type { get; set; }

    /// <summary>
    /// Copies all five properties into a new object. None of them is a mutable reference, so
    /// changing the copy leaves this one unchanged.
    /// </summary>
    public CatalogValue Clone()
    {
        return new CatalogValue
        {
            Name = Name,
            Id = Id,
            Count = Count,
            IsRemovable = IsRemovable,
            Type = Type
        };
    }
}
