/*
 * Request to create a link for an entity given by Id and Uid, with lifetime, access type, optional
 * password and expiration. Type defaults to File and UrlType to OpenTarget when not supplied.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Controllers.Models.Links;

public sealed class GenerateLinkRequest
{
    public long Id { get; set; }

    /// <summary>
    /// BindRequired makes model binding add a validation error when no Uid value is found in
    /// sources such as query or form.
    /// </summary>
    [BindRequired]
    public string? Uid { get; set; }

    public LinkLifeTimeType LifeTime { get; set; }

    public EntityTypes Type { get; set; } = EntityTypes.File;

    public AccessType AccessType { get; set; }

    public LinkUrlType UrlType { get; set; } = LinkUrlType.OpenTarget;

    public string? Password { get; set; }

    public DateTime? ExpirationDate { get; set; }
}
