namespace Storage.Server.Controllers.Models.Roles;

/// <summary>
/// Role list request filtered by name text, customer and access, paged by Offset and Count.
/// </summary>
public sealed class GetRoleListRequest
{
    // filters
    public string? Like { get; set; }

    // pagination
    public int Offset { get; set; }

    /// <summary>
    /// Left null to impose no page size limit here.
    /// </summary>
    public int? Count { get; set; }

    // additional
    public bool ByAccess { get; set; }

    // filter by customer
    public int? CustomerId { get; set; }

    /// <summary>
    /// Filters by several customers at once.
    /// </summary>
    public IEnumerable<int>? CustomerIds { get; set; }

    // filter by selected role
    public long? SelectedRoleId { get; set; }
}
