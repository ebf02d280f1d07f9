/*
 * Criteria for searching external links: paging, ids and users, one filter per link attribute,
 * paired date bounds, and a sort field with direction.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.ExternalLinks.Enums;
using Storage.Server.Contracts.Files;

namespace Storage.Server.Services.Documents.Entities;

public sealed class ExternalLinkSearchFilters
{
    public long Id { get; set; }
    
    public string Name { get; set; }
    
    public string Query { get; set; }
    
    /// <summary>
    /// Starts at 20, so a request that never sets Count asks for twenty items.
    /// </summary>
    public int Count { get; set; } = 20;
    
    public int Offset { get; set; }
    
    public long? LinkId { get; set; }
    
    public IEnumerable<long> Ids { get; set; }
    
    public IEnumerable<EntityTypes> EntityTypes { get; set; }
    
    public IEnumerable<long> UserIds { get; set; }
    
    /// <summary>
    /// The nullable flags IsEnabled, HasPassword and IsExpired each have three states: unset, true
    /// or false.
    /// </summary>
    public bool? IsEnabled { get; set; }
    
    /// <summary>
    /// Bounds come in From/To pairs for creation, expiration and modification dates.
    /// </summary>
    public DateTime? FromDate { get; set; }
    
    public DateTime? ToDate { get; set; }
    
    public DateTime? ExpirationDateFrom { get; set; }
    
    public DateTime? ExpirationDateTo { get; set; }
    
    public string EntityName { get; set; }
    
    public IEnumerable<AccessType> AccessTypes { get; set; }
    
    public bool? HasPassword { get; set; }
    
    public IEnumerable<DirectoryType> RootFolderTypes { get; set; }
    
    public bool? IsExpired { get; set; }
    
    public IEnumerable<long> OwnerIds { get; set; }
    
    public DateTime? ModifiedDateFrom { get; set; }
    
    public DateTime? ModifiedDateTo { get; set; }
    
    public ExternalLinkStatisticsSort SortField { get; set; }

    public SortMode SortOrder { get; set; }
}
