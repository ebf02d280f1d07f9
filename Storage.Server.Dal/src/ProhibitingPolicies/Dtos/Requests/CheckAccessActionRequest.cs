using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.ProhibitingPolicies;
using Storage.Server.Dal.ProhibitingPolicies.Models;

namespace Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;

/// <summary>
/// Input for checking a user's action in a module against the given prohibiting policies, for the
/// listed entity ids.
/// </summary>
public sealed class CheckAccessActionRequest
{
    /// <summary>
    /// Модуль
    /// </summary>
    public Modules Module { get; set; }

    /// <summary>
    /// Политики запретов
    /// </summary>
    public List<ProhibitingPolicy>? ProhibitingPolicies { get; set; }

    /// <summary>
    /// Пользователь
    /// </summary>
    public User User { get; set; }

    /// <summary>
    /// Действие
    /// </summary>
    public int Action { get; set; }

    /// <summary>
    /// Запрос действия из модуля disk
    /// </summary>
    public ModuleRequests.DiskActionRequest? DiskActionRequest { get; set; }

    /// <summary>
    /// Тип сущности по которой нужно проверять запрет
    /// </summary>
    public EntityTypes EntityType { get; set; }

    /// <summary>
    /// Анонимный запрос
    /// </summary>
    public bool IsAnonymous { get; set; }

    /// <summary>
    /// ID организации
    /// </summary>
    public int? CustomerId { get; set; }

    public string? Ip { get; set; }

    /// <summary>
    /// Идентификаторы сущностей на которых применяется действие
    /// </summary>
    public List<long> EntityIds { get; set; } = [];
}


/// <summary>
/// Identifies a policy member by id and entity type. The same id can appear under different types.
/// </summary>
public sealed class ProhibitingPolicyMemberRequest
{
    public long              EntityId   { get; set; }
    public EntityTypes EntityType { get; set; }
}
