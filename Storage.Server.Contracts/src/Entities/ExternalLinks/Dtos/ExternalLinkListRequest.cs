/*
 * Query parameters for listing external links. They hold optional filters by ids, entity types,
 * users, owners, dates, access types and password or expiry state, plus a sort field, a sort
 * order, and Offset and Count for paging.
 */
using Storage.Server.Contracts.Entities.ExternalLinks.Enums;

namespace Storage.Server.Contracts.Entities.ExternalLinks.Dtos;

public class ExternalLinkListRequest
{
    public string Query { get; set; }
    public long? Id { get; set; }
    public IEnumerable<long> Ids { get; set; }
    public IEnumerable<long> EntityTypes { get; set; }
    public IEnumerable<long> UserIds { get; set; }
    /// <summary>
    /// IsEnabled, HasPassword and IsExpired are nullable, so null stays distinct from false.
    /// </summary>
    public bool? IsEnabled { get; set; }
    public DateTime? FromDate { get; set; }
    public DateTime? ToDate { get; set; }
    public DateTime? ExpirationDateFrom { get; set; }
    public DateTime? ExpirationDateTo { get; set; }
    public string EntityName { get; set; }
    public ICollection<AccessType> AccessTypes { get; set; }
    public bool? HasPassword { get; set; }
    /// <summary>
    /// Count defaults to 20 and Offset to 0 when they are not set.
    /// </summary>
    public int Count { get; set; } = 20;
    public IEnumerable<long> RootFolderTypes { get; set; }
    public bool? IsExpired { get; set; }
    public IEnumerable<long> OwnerIds { get; set; }
    public DateTime? ModifiedDateFrom { get; set; }
    public DateTime? ModifiedDateTo { get; set; }

    public ExternalLinkStatisticsSort SortField { get; set; }
    public SortMode SortOrder { get; set; }
    public int Offset { get; set; }
}
