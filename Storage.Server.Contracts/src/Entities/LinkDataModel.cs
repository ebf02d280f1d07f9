using System;

namespace Storage.Server.Contracts.Entities;

/// <summary>
/// Addresses and tokens of one link, with its edit and DLP state.
/// </summary>
public sealed class LinkDataModel
{
    /// <summary> Токен</summary>
    public string Url { get; set; }
    /// <summary> Стандартная ссылка</summary>
    public string StandardUrl { get; set; }
    /// <summary> Укороченная ссылка</summary>
    public string ShortUrl { get; set; }
    /// <summary> Токен  укороченной ссылки</summary>
    public string ShortUid { get; set; } 
    /// <summary> Внутренняя ссылка </summary>
    public string InternalUrl { get; set; }
    /// <summary> Внешняя ссылка </summary>
    public string SourceUrl { get; set; }
    /// <summary> Токен </summary>
    public string Uid { get; set; }
    /// <summary> Токен версии для временной ссылки </summary>
    public string TempUid { get; set; }
    /// <summary> Ссылка собираемая для обратной совместимости </summary>
    public string Link { get; set; }
    /// <summary> Версия документа </summary>
    public long Version { get; set; }
    /// <summary> Урл сервера документов в минуту назначения для отправки в документ сервер </summary>
    public string DocServerUrl { get; set; }                
    /// <summary> Id пользователя создавшего ссылку </summary>
    public string UserId { get; set; }
    /// <summary> Подписанный токен для редактирования документа</summary>
    public string Jwt { get; set; }
    /// <summary> Полезная нагрузка токена редактирования документа</summary>
    public object Payload { get; set; }
    /// <summary> Дата окончания действия ссылки </summary>
    public DateTime? ExpirationDate { get; set; }
    /// <summary> Защищена ли ссылка паролем </summary>
    public bool? HasPassword { get; set; }
    /// <summary> Ожидает DLP сканирования </summary>
    public bool IsPendingDlp { get; set; }
    /// <summary> Сообщение об ошибке DLP сканирования </summary>
    public string DlpMessage { get; set; }
    /// <inheritdoc cref="LinkUrlType"/>
    public LinkUrlType UrlType { get; set; } = LinkUrlType.Standard;
}
