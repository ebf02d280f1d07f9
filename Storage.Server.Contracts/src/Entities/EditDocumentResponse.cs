/*
 * Groups what a document edit session returns: the editing user, the link's token data, the linked
 * entity, the full link data and the document metadata. Each part is a separate object, and any of
 * them may be null.
 */
using Storage.Server.Contracts.Entities.ExternalLinks.Dtos;
using Storage.Server.Contracts.Files;
using System;

namespace Storage.Server.Contracts.Entities;

public sealed class EditDocumentResponse
{
    public UserEditDocumentInfo User { get; set; }

    public LinkEditDocumentInfo Link { get; set; }

    public LinkEditEntityInfo Entity { get; set; }

    public LinkDataModel Info { get; set; }

    public DocumentInfo Document { get; set; }
}

/// <summary>
/// Access details of the link used for editing, including its signed token and payload, the entity
/// type, the access type and whether the license is valid.
/// </summary>
public sealed class LinkEditDocumentInfo
{
    public LinkLifeTimeType LifeTime { get; set; }
    public string Uid { get; set; }
    public string Jwt { get; set; }
    public object Payload { get; set; }
    public EntityTypes EntityType { get; set; }
    public AccessType AccessType { get; set; }
    public bool IsValidLicense { get; set; }
}

/// <summary>
/// Short view of the entity behind the link, including whether it is in the trash.
/// </summary>
public sealed class LinkEditEntityInfo
{
    public long Id { get; set; }
    public string Name { get; set; }
    public long DirectoryId { get; set; }
    public long? OwnerId { get; set; }
    public long FileId { get; set; }
    public DocumentType Type { get; set; }
    public long Size { get; set; }
    public string MimeType { get; set; }
    public bool IsInTrash { get; set; }
}

/// <summary>
/// Name parts of the editing user. Id is nullable and may be absent.
/// </summary>
public sealed class UserEditDocumentInfo
{
    public long? Id { get; set; }
    public string FirstName { get; set; }
    public string MiddleName { get; set; }
    public string Surname { get; set; }
    public string Name { get; set; }
}
