using Storage.Server.Contracts.Files;
using System;

namespace Storage.Server.Contracts.Entities.ExternalLinks.Models;

/// <summary>
/// One external link row for statistics and export.
/// </summary>
public sealed class ExternalLinkStatisticsItem
{
    /// <summary> Идентификатор ссылки</summary>
    public long Id { get; set; }
    /// <summary> Токен ссылки</summary>
    public string Uid { get; set; }
    /// <summary> Идентификатор сущности, на которую открыт доступ </summary>
    public long EntityId { get; set; }
    /// <summary> Тип сущности</summary>
    public EntityTypes EntityType { get; set; }
    /// <summary> Идентификатор владельца/создателя объекта </summary>
    public long UserId { get; set; }
    /// <summary> Дата создания </summary>
    public DateTime Timestamp { get; set; }
    /// <summary> Дата окончания работы ссылки </summary>
    public DateTime? ExpirationDate { get; set; }
    /// <summary> Возможность перехода по ссылке </summary>
    public bool IsEnabled { get; set; }
    /// <summary> Дата последнего входа по cсылке</summary>
    public DateTime? LastAccessDate { get; set; }
    /// <summary> Имя сущности </summary>
    public string EntityName { get; set; }
    /// <summary> Тип доступа ссылки</summary>
    public AccessType AccessType { get; set; }
    /// <summary> Время жизни ссылки</summary>
    public LinkLifeTimeType LifeTime { get; set; }
    /// <summary> Задан пароль для ссылки</summary>
    public bool HasPassword { get; set; }
    /// <inheritdoc cref="LinkUrlType"/>
    public LinkUrlType UrlType { get; set; } = LinkUrlType.Standard;
    /// <summary> Владелец сущности</summary>
    public long? OwnerId { get; set; }
    /// <summary>Дата изменения файла</summary>
    public DateTime? ModifiedDate { get; set; }
    /// <summary> Тип папки </summary>
    public DirectoryType? RootFolderType { get; set; }

    /// <summary>
    /// Compared with UTC time, so ExpirationDate is expected in UTC; a link without a date never
    /// expires.
    /// </summary>
    public bool IsExpired => ExpirationDate.HasValue && ExpirationDate.Value < DateTime.UtcNow;

    /// <summary>
    /// Public if the access mask includes the Guest flag, whatever other flags are set.
    /// </summary>
    public bool IsPublicAccess => AccessType.HasFlag(AccessType.Guest);

    /// <summary>
    /// Сформированная ссылка для перехода 
    /// </summary>
    public string LinkUrl { get; set; }
    
    /// <summary> Полный адрес стандартной ссылки</summary>
    public string StandardUrl { get; set; }
    
    /// <summary> Токен укороченной ссылки </summary>
    public string ShortUid { get; set; }
    
    /// <summary> Полный адрес укороченной ссылки </summary>
    public string ShortUrl { get; set; }
}
