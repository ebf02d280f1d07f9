using System;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.UserActions.Entities;

namespace Storage.Server.Services.Impl.UserActions;

/// <summary>
/// Элемент экспорта аудита (унифицированные списки и объекты)
/// </summary>
public sealed class UserActionExportItem
{
    /// <summary>
    /// Идентификатор записи аудита
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Время события
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// IP-адрес сеанса
    /// </summary>
    public string? Ip { get; set; }

    /// <summary>
    /// Операционная система
    /// </summary>
    public string? Os { get; set; }

    /// <summary>
    /// Браузер/клиент
    /// </summary>
    public string? Browser { get; set; }

    /// <summary>
    /// Имя пользователя
    /// </summary>
    public string? User { get; set; }

    /// <summary>
    /// Email пользователя
    /// </summary>
    public string? Email { get; set; }

    /// <summary>
    /// Логин пользователя
    /// </summary>
    public string? Login { get; set; }

    /// <summary>
    /// Страница/раздел, где произошло действие
    /// </summary>
    public string? Page { get; set; }

    /// <summary>
    /// Старое значение
    /// </summary>
    public string? OldValue { get; set; }

    /// <summary>
    /// Новое значение
    /// </summary>
    public string? NewValue { get; set; }

    /// <summary>
    /// Описание действия
    /// </summary>
    public string? Description { get; set; }

    /// <summary>
    /// Тип действия (Create, Update, Delete, Login, Auto, Export и др.)
    /// </summary>
    public UserActionType ActionType { get; set; }

    /// <summary>
    /// Тип сущности
    /// </summary>
    public EntityTypes EntityType { get; set; }

    /// <summary>
    /// Название типа сущности
    /// </summary>
    public string? TypeName { get; set; }

    /// <summary>
    /// Код типа документа (например, ScanDocument, MailMessage)
    /// </summary>
    public string? TypeCode { get; set; }

    /// <summary>
    /// Продукт (Клиент или Сервер)
    /// </summary>
    public string? Product { get; set; }

    /// <summary>
    /// Модуль (Документы, Почта, Проекты и т.д.)
    /// </summary>
    public Modules Module { get; set; }

    /// <summary>
    /// Система (L-Client, L-Server, T-Client, T-Server)
    /// </summary>
    public string? System { get; set; }

    /// <summary>
    /// Идентификатор объекта (ObjectId)
    /// </summary>
    public string? ObjectId { get; set; }
}
