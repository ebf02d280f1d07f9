/*
 * Declares the data transfer objects used by the federation code: change-journal pages, this
 * server's own card and its edit form, peer server admin and edit forms, export scope roots and
 * preview counts, gateway and proxy resolution, OAuth client registration and tokens, sync task
 * progress, and entity snapshot batches. The types hold no logic. Their only behaviour is property
 * initializers: the two Items lists start empty, and in the admin server DTO ExportAll starts as
 * true and ExportScope as an empty list. Every other reference property starts as null until a
 * caller sets it.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Federation.Entities;

namespace Storage.Server.Services.Federation;

public sealed class FederationCallerDto
{
    public long ServerId { get; set; }

    public string Name { get; set; }
}

public sealed class FederationChangeItemDto
{
    public long Id { get; set; }

    public Guid Uid { get; set; }

    public short EntityType { get; set; }

    public long? EntityId { get; set; }

    public short Action { get; set; }

    public long Version { get; set; }

    public bool IsSecurity { get; set; }

    public DateTime OccurredAt { get; set; }
}

public sealed class FederationChangesResponseDto
{
    public long MaxId { get; set; }

    public bool HasMore { get; set; }

    public long MinRetainedId { get; set; }

    public long ScopeVersion { get; set; }

    /// <summary>
    /// The empty zero-capacity list keeps Items non-null unless a caller assigns null.
    /// </summary>
    public IReadOnlyList<FederationChangeItemDto> Items { get; set; } = new List<FederationChangeItemDto>(0);
}

public sealed class FederationSelfDto
{
    public Guid Uid { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// Reports only whether a service key or an OAuth client secret is set; this type has no field
    /// that holds their values.
    /// </summary>
    public bool HasServiceKey { get; set; }
    
    public bool HasOAuthClientSecret { get; set; }
    
    public int? PollSeconds { get; set; }
}

/// <summary>Редактирование своей карточки.</summary>
public sealed class FederationSelfEditDto
{
    public string Name { get; set; }

    /// <summary>
    /// Unlike FederationSelfDto, this edit form carries the secret values themselves as strings.
    /// </summary>
    public string ServiceKey { get; set; }
    
    public string OAuthClientSecret { get; set; }

    public int? PollSeconds { get; set; }
}

/// <summary>Сервер в списке администрирования (вкладка «Серверы»): без секретов, со статусом.</summary>
public sealed class FederationServerAdminDto
{
    public long Id { get; set; }

    public Guid Uid { get; set; }

    public string Name { get; set; }

    public string Endpoint { get; set; }

    public string OAuthClientId { get; set; }

    public bool HasServiceKey { get; set; }

    /// <summary>
    /// Starts as true, so a new instance reports exporting everything until a caller sets it to
    /// false.
    /// </summary>
    public bool ExportAll { get; set; } = true;

    /// <summary>
    /// Starts as an empty list, so readers see no roots instead of null.
    /// </summary>
    public List<FederationExportScopeItemDto> ExportScope { get; set; } = new();

    public short State { get; set; }

    public int? LinkedCustomerId { get; set; }
}

/// <summary>Корень экспортного среза.</summary>
public sealed class FederationExportScopeItemDto
{
    public long Id { get; set; }

    public bool WithChildren { get; set; }
}

/// <summary>Сколько сущностей попадёт в экспортный срез выбранных корней (плановый превью).</summary>
public sealed class FederationExportScopePreviewDto
{
    public long Customers { get; set; }

    public long Users { get; set; }

    public long Roles { get; set; }

    public long Contacts { get; set; }
}

public sealed class FederationCustomerNodeDto
{
    public long Id { get; set; }

    public long? ParentId { get; set; }

    public string Title { get; set; }
}

public sealed class FederationGatewayTarget
{
    public string Endpoint { get; set; }

    public string AccessToken { get; set; }

    public Guid HomeUid { get; set; }
}

public sealed class FederationProxyResolution
{
    public FederationProxyStatus Status { get; set; }

    public long ServerId { get; set; }

    public Guid ServerUid { get; set; }

    public FederationGatewayTarget Target { get; set; }
}

/// <summary>Создание/редактирование чужого сервера из UI.</summary>
public sealed class FederationServerEditDto
{
    public string Name { get; set; }

    public string Endpoint { get; set; }

    public string OAuthClientId { get; set; }

    public string ServiceKey { get; set; }

    public short State { get; set; }

    /// <summary>
    /// Nullable, unlike ExportAll in the admin DTO, which defaults to true; ExportScope below has
    /// no initializer and stays null unless it is set.
    /// </summary>
    public bool? ExportAll { get; set; }

    public List<FederationExportScopeItemDto> ExportScope { get; set; }
}

/// <summary>Регистрация OAuth-клиента у федеративного пира.</summary>
public sealed class FederationOAuthClientRegistrationDto
{
    public string ClientId { get; set; }

    public string ClientSecret { get; set; }

    public string RedirectUri { get; set; }
}

/// <summary>DTO запуска синхронизации и опроса прогресса.</summary>
public sealed class FederationSyncTaskDto
{
    public long Id { get; set; }

    /// <summary>
    /// Status is a plain int here, while the structured progress details travel separately in
    /// Progress.
    /// </summary>
    public int Status { get; set; }

    public double Percent { get; set; }

    public string Message { get; set; }

    public FederationSyncProgress Progress { get; set; }

    public bool Full { get; set; }

    public DateTime? CreatedAt { get; set; }

    public DateTime? StartedAt { get; set; }

    public DateTime? FinishedAt { get; set; }
}

public sealed class FederationExportDto
{
    public string Name { get; set; }

    public Guid Uid { get; set; }

    public string Endpoint { get; set; }

    /// <summary>
    /// Carries the service key and the OAuth client secret values, unlike FederationServerAdminDto,
    /// which exposes only a HasServiceKey flag.
    /// </summary>
    public string ServiceKey { get; set; }

    public string OAuthClientSecret { get; set; }

    public Guid CustomerUid { get; set; }
}

/// <summary>Батч снимков (UID-адресация; для удалённых — tombstone).</summary>
public sealed class FederationSnapshotBatchDto
{
    public List<FederationEntitySnapshotDto> Entities { get; set; }

    public bool HasMore { get; set; }

    public long NextAfterId { get; set; }

    public long JournalMaxId { get; set; }

    public long Total { get; set; }
}

public sealed class FederationSnapshotResponseDto
{
    public bool HasMore { get; set; }

    public long JournalMaxId { get; set; }

    public long Total { get; set; }

    /// <summary>
    /// Has the same empty, non-null default as FederationChangesResponseDto.Items.
    /// </summary>
    public IReadOnlyList<FederationChangeItemDto> Items { get; set; } = new List<FederationChangeItemDto>(0);
}

/// <summary>Снимок сущности с UID-связью и полями строк (плоско, по типу — ровно одна ссылка выставлена).</summary>
public sealed class FederationEntitySnapshotDto
{
    public short EntityType { get; set; }

    public Guid Uid { get; set; }

    public long Version { get; set; }

    public bool IsTombstone { get; set; }

    /// <summary>
    /// User, Role, Customer and Contact are independent properties; nothing in this type enforces
    /// that only one of them is set.
    /// </summary>
    public FederatedUserSnapshot User { get; set; }

    public FederatedRoleSnapshot Role { get; set; }

    public FederatedCustomerSnapshot Customer { get; set; }

    public FederatedContactSnapshot Contact { get; set; }
}

/// <summary>Информация об удалённом пользователе.</summary>
public sealed class FederationUserInfoDto
{
    public Guid Uid { get; set; }

    public string Login { get; set; }
}

/// <summary>Токены федеративного OAuth.</summary>
public sealed class FederationTokenResult
{
    public string AccessToken { get; set; }

    public string RefreshToken { get; set; }

    /// <summary>
    /// The lifetime is a whole number of seconds held in an int; for example, 3600 means one hour.
    /// </summary>
    public int ExpiresInSeconds { get; set; }
}

public sealed class FederationUserServerDto
{
    public long Id { get; set; }

    public string Name { get; set; }

    public bool IsSelf { get; set; }
}
