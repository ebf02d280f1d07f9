using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.ProhibitingPolicies.Models;
using System;
using System.Collections.Generic;
using Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;

namespace Storage.Server.Dal.ProhibitingPolicies.Dtos.Response;
/// <summary>
/// Элемент запрета политики запрета
/// </summary>
public class ProhibitingPolicyRuleDto
{
    /// <summary>
    /// Id политики запрета
    /// </summary>
    public long PolicyId { get; set; }

    /// <summary>
    /// Id модуля, к которому запрещают доступ
    /// </summary>
    public Modules Module { get; set; }

    /// <summary>
    /// Иконка модуля, к которому запрещают доступ
    /// </summary>

    public string ModuleIconUrl { get; set; }

    ///<inheritdoc cref="ProhibitingPolicyRule.EntityType"/>
    public EntityTypes? EntityType { get; set; }

    ///<inheritdoc cref="ProhibitingPolicyRule.ActionType"/> 
    public int ActionType { get; set; }

    /// <summary>
    /// Параметры запрещённого действия над сущностью в модуле
    /// </summary>
    public List<ModuleActionEntityParam> RuleParams { get; set; }

    /// <summary>
    /// Маппинг в модель
    /// </summary>
    /// <param name="rule">Запрет политики</param>
    public static ProhibitingPolicyRuleDto Map(ProhibitingPolicyRule rule)
    {
        // Null is rejected here, unlike the policy mappers, which return null.
        ArgumentNullException.ThrowIfNull(rule, nameof(rule));

        // The icon URL is computed from Module at mapping time. A module value missing from the
        // rule's switch makes this read throw.
        return new ProhibitingPolicyRuleDto
        {
            PolicyId = rule.PolicyId,
            Module = rule.Module,
            EntityType = rule.EntityType,
            ActionType = rule.ActionType,
            ModuleIconUrl = rule.ModuleIconUrl,
            RuleParams = rule.RuleParams
        };
    }

    /// <summary>
    /// Маппинг в модель
    /// </summary>
    /// <param name="rule">Запрет политики</param>
    public static ProhibitingPolicyRule Map(ProhibitingPolicyRuleDto rule)
    {
        // Null is rejected here, unlike the policy mappers, which return null.
        ArgumentNullException.ThrowIfNull(rule, nameof(rule));

        // ModuleIconUrl is not copied because the rule derives it from Module. RuleParams is
        // serialized into RuleParamsJson by the rule's setter.
        return new ProhibitingPolicyRule
        {
            PolicyId = rule.PolicyId,
            Module = rule.Module,
            EntityType = rule.EntityType,
            ActionType = rule.ActionType,
            RuleParams = rule.RuleParams
        };
    }
}
