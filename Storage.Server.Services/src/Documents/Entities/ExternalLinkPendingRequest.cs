/*
 * Describes an external link to create for one entity: lifetime, access level, optional password
 * and expiry, and the requesting user. UrlType starts as File, so any other kind must be set
 * explicitly.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Services.Documents.Entities;

public sealed class ExternalLinkPendingRequest
{
    public long EntityId { get; set; }
    
    public EntityTypes EntityType { get; set; }
    
    public string Uid { get; set; }
    
    public LinkLifeTimeType LifeTime { get; set; }
    
    public AccessType AccessType { get; set; }
    
    public string Password { get; set; }
    
    public DateTime? ExpirationDate { get; set; }

    public LinkUrlType UrlType { get; set; } = LinkUrlType.File;
    
    public User User { get; set; }
}
