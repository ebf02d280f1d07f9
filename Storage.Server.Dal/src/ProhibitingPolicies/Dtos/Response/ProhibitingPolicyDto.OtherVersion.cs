using Storage.Server.Dal.ProhibitingPolicies.Models;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Server.Dal.ProhibitingPolicies.Dtos.Response;

/// <summary>
/// Сущность политики запрета
/// </summary>
public sealed class ProhibitingPolicyDto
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
    public bool ExcludeForSelectedMembers { get; set; }

    /// <summary>
    /// Запреты
    /// </summary>

    public ICollection<ProhibitingPolicyRuleDto> ProhibitingPolicyRules { get; set; }

    /// <summary>
    /// Маппинг в модель
    /// </summary>
    /// <param name="policy">Политика запрета</param>
    public static ProhibitingPolicyDto Map(ProhibitingPolicy policy)
    {
        // A null policy maps to null. Prohibitions must not be null, and each rule in it must be
        // non-null or the rule mapping throws.
        if (policy is null)
        {
            return null;
        }

        // A missing ExcludeForSelectedMembers value becomes false, so a DTO cannot tell an unset
        // flag from an explicit false.
        return new ProhibitingPolicyDto()
        {
            Id = policy.Id,
            Name = policy.Name,
            Description = policy.Description,
            CustomerId = policy.CustomerId,
            ExcludeForSelectedMembers = policy.ExcludeForSelectedMembers ?? false,
            ProhibitingPolicyRules = policy.Prohibitions.Select(ProhibitingPolicyRuleDto.Map).ToList()
        };
    }

    /// <summary>
    /// Маппинг списка в модель
    /// </summary>
    /// <param name="policies">Политика запрета</param>
    public static List<ProhibitingPolicyDto> MapList(IEnumerable<ProhibitingPolicy> policies)
    {
        // A null sequence yields an empty list, but any null policy inside the sequence becomes a
        // null entry in the result.
        return policies?.Select(Map).ToList() ?? new List<ProhibitingPolicyDto>();
    }
}
