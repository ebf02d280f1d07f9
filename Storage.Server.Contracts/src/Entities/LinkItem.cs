using Storage.Server.Common;
using System;
using System.Collections.Generic;

namespace Storage.Server.Contracts.Entities;

/// <summary>
/// A stored share link to an entity at a given version.
/// </summary>
public sealed class LinkItem
{
    public long Id { get; set; }
    public string Uid { get; set; }
    public string Hash { get; set; }
    public long EntityId { get; set; }
    public long UserId { get; set; }
    public long Version { get; set; }
    public LinkLifeTimeType LifeTime { get; set; }
    public DateTime Timestamp { get; set; }
    public EntityTypes EntityType { get; set; }
    public AccessType AccessType { get; set; }
    /// <summary>
    /// Built anew on each read from AccessType, so changes to the returned list are not kept.
    /// </summary>
    public List<AccessType> AccessTypes
    {
        get
        {
            var accessTypes = new List<AccessType>();
            AccessExt.MapAccessRightType(AccessType, accessTypes);
            return accessTypes;
        }
    }
    
    /// <inheritdoc cref="LinkUrlType"/>
    public LinkUrlType UrlType { get; set; } = LinkUrlType.Standard;
    public string Password { get; set; }
    public DateTime? ExpirationDate { get; set; }
    /// <summary>
    /// The link token joined with the version, for example "abc" and 3 give "abc_3".
    /// </summary>
    public string VersionUid => GetVersion(Uid, Version);
    public bool IsAnonymous { get; set; }

    /// <summary> Значение, что на эту ссылку есть ссылка с последующей ревизией </summary>
    public bool NotLastVersion { get; set; }

    public string ShortUrl { get; set; }
    public string ShortUid { get; set; }

    /// <summary>
    /// The key depends only on the entity (id and type), so every link to the same entity shares it.
    /// </summary>
    public string GetKey()
    {
        return StringHelper.GetSha1Hash($"{EntityId}_{EntityType}");
    }

    public static string GetVersion(string uid, long version)
    {
        return $"{uid}_{version}";
    }
}

/// <summary>
/// Тип адреса ссылки
/// </summary>
public enum LinkUrlType
{
    /// <summary>
    /// Стандартный адрес
    /// </summary>
    Standard,

    /// <summary>
    /// Короткий адрес
    /// </summary>
    Short,

    /// <summary>Both addresses, the standard one and the short alias (006 LocalLinkService); 3 as StandardAndShort of the other LinkUrlType copy.</summary>
    StandardAndShort = 3,

    /// <summary>Default address kind of a link request (006 EditLinkRequest, GenerateLinkRequest), which LocalLinkService only accepts as Standard, Short or StandardAndShort: the same as Standard.</summary>
    OpenTarget = Standard,

    /// <summary>Default address kind of a pending external link (010 ExternalLinkPendingRequest; 006 LocalLinkService always sets it from the request): the same as Standard.</summary>
    File = Standard
}
