namespace Storage.Server.Dal.Federation.Entities;

/// <summary>
/// Узел структуры тенантов.
/// </summary>
public sealed class FederationCustomerNode
{
    public long Id { get; set; }

    /// <summary>
    /// Null for a root node of the tenant tree.
    /// </summary>
    public long? ParentId { get; set; }

    public string? Title { get; set; }
}
