/*
 * Request to edit an existing link, found by Id: lifetime, access type, URL type (OpenTarget
 * unless supplied), optional password and optional expiration date.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Controllers.Models.Links;

public sealed class EditLinkRequest
{
    public long Id { get; set; }

    public LinkLifeTimeType LifeTime { get; set; }

    public AccessType AccessType { get; set; }

    public LinkUrlType UrlType { get; set; } = LinkUrlType.OpenTarget;

    public string? Password { get; set; }

    public DateTime? ExpirationDate { get; set; }
}
