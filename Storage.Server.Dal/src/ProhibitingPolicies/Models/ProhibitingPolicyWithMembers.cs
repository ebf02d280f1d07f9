using Storage.Server.Contracts;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Response;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Dal.ProhibitingPolicies.Models;

/// <summary>
/// Сущность политики запрета вместе с ролями и списком пользователей, к которым применен запрет
/// </summary>
public sealed class ProhibitingPolicyWithMembers
{
    /// <summary>
    /// Id политики
    /// </summary>
    public long Id { get; set; }

    /// <summary>
    /// Наименование политики
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Описание политики
    /// </summary>
    public string Description { get; set; }

    /// <summary>
    /// Id арендатора
    /// </summary>
    public long CustomerId { get; set; }

    /// <summary>
    /// Исключение для выбранных пользователей
    /// </summary>
    public bool? ExcludeForSelectedMembers { get; set; }

    /// <summary>
    /// Запреты
    /// </summary>
    public ICollection<ProhibitingPolicyRuleDto> ProhibitingPolicyRules { get; set; }

    /// <summary>
    /// Роли, которым применен запрет
    /// </summary>
    public List<ProhibitingPolicyMember> Roles { get; set; }

    /// <summary>
    /// Пользователи, которым применен запрет
    /// </summary>
    public List<ProhibitingPolicyMember> Users { get; set; }

    /// <summary>
    /// Маппинг сущности
    /// </summary>
    /// <param name="policy">Политика запрета</param>
    /// <param name="members">Участники политики запрета</param>
    public static ProhibitingPolicyWithMembers Map(ProhibitingPolicy policy, List<ProhibitingPolicyMember> members)
    {
        // A missing policy maps to null. The members list must not be null, and the policy's
        // Prohibitions must not be null either, or Select throws.
        if (policy is null)
        {
            return null;
        }

        // Members are split by entity type. Only roles and users are kept, and a member of any
        // other entity type is dropped without notice.
        return new ProhibitingPolicyWithMembers
        {
            Id = policy.Id,
            Name = policy.Name,
            Description = policy.Description,
            CustomerId = policy.CustomerId,
            ExcludeForSelectedMembers = policy.ExcludeForSelectedMembers,
            ProhibitingPolicyRules = policy.Prohibitions.Select(ProhibitingPolicyRuleDto.Map).ToList(),
            Roles = members.Where(member => member.EntityType == EntityTypes.Role).ToList(),
            Users = members.Where(member => member.EntityType == EntityTypes.User).ToList()
        };
    }

    /// <summary>
    /// Маппинг сущности
    /// </summary>
    /// <param name="policy"></param>
    public static ProhibitingPolicy Map(ProhibitingPolicyWithMembers policy)
    {
        // Members are not carried back to ProhibitingPolicy, so a round trip through this type
        // keeps the rules but loses roles and users. ProhibitingPolicyRules must not be null.
        if (policy is null)
        {
            return null;
        }

        return new ProhibitingPolicy
        {
            Id = policy.Id,
            Name = policy.Name,
            Description = policy.Description,
            CustomerId = policy.CustomerId,
            ExcludeForSelectedMembers = policy.ExcludeForSelectedMembers,
            Prohibitions = policy.ProhibitingPolicyRules.Select(ProhibitingPolicyRuleDto.Map).ToList()
        };
    }
}
