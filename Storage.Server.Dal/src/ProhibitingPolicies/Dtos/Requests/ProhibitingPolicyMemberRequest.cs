using Storage.Server.Contracts;
using Storage.Server.Contracts.ProhibitingPolicies;
using Storage.Server.Dal.ProhibitingPolicies.Models;

namespace Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;

/// <summary>
/// Запрос на добавление участника политики запрета
/// </summary>
public sealed class ProhibitingPolicyMemberRequest
{
    /// <summary>
    /// Id участника, на которого накладывается запрет
    /// </summary>
    public long EntityId { get; set; }

    /// <summary>
    /// Тип участника, на которого накладывается запрет
    /// </summary>
    public EntityTypes EntityType { get; set; }
}
