using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.ProhibitingPolicies.Models;
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests.ModuleRequests;

namespace Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;

/// <summary>
/// Запрос на проверку прав для действия над объектом
/// </summary>
public sealed class CheckAccessActionRequest
{
    /// <summary>
    /// Модуль
    /// </summary>
    public Modules Module { get; set; }

    /// <summary>
    /// Список действующих политик запретов
    /// </summary>
    public List<ProhibitingPolicy> ProhibitingPolicies { get; set; }

    /// <summary>
    /// Запрашивающий пользователь
    /// </summary>
    public User User { get; set; }

    /// <summary>
    /// Совершаемое действие
    /// </summary>
    public int Action { get; set; }

    /// <summary>
    /// Запрос для запрета действия над объектом в Диск
    /// </summary>
    public DiskActionRequest DiskActionRequest { get; set; }


    /// <summary>
    /// Тип сущности для проверки доступа
    /// </summary>
    public EntityTypes EntityType { get; set; }
}
