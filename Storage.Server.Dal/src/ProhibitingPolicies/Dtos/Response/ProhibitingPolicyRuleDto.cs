/*
 * Converts a prohibiting rule between its model and response forms, one Map overload per
 * direction, both throwing ArgumentNullException on null input.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;

namespace Storage.Server.Dal.ProhibitingPolicies.Dtos.Response;

/// <summary>
/// Правило запрета в политике запретов
/// </summary>
public class ProhibitingPolicyRuleDto
{
    /// <summary>
    /// Политика
    /// </summary>
    public long PolicyId { get; set; }

    /// <summary>
    /// Модуль
    /// </summary>
    public Modules Module { get; set; }

    /// <summary>
    /// Ссылка на иконку модуля
    /// </summary>
    public string ModuleIconUrl { get; set; }

    /// <summary>
    /// Тип сущности
    /// </summary>
    public EntityTypes? EntityType { get; set; }

    /// <summary>
    /// Код действия
    /// </summary>
    public int ActionType { get; set; }

    /// <summary>
    /// Параметры правила
    /// </summary>
    public List<ModuleActionEntityParam> RuleParams { get; set; }


    /// <summary>
    /// Model to response: copies every rule field including ModuleIconUrl; RuleParams is the same
    /// list instance, so editing it changes the model too.
    /// </summary>
    public static ProhibitingPolicyRuleDto Map(Models.ProhibitingPolicyRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule, nameof(rule));

        return new ProhibitingPolicyRuleDto
        {
            PolicyId = rule.PolicyId,
            Module = rule.Module,
            EntityType = rule.EntityType,
            ActionType = rule.ActionType,
            ModuleIconUrl = rule.ModuleIconUrl,
            RuleParams = rule.RuleParams,
        };
    }

    /// <summary>
    /// Response to model, picked by Select(ProhibitingPolicyRuleDto.Map) when the source holds
    /// DTOs; ModuleIconUrl is not copied, so a model built here has no icon URL from this DTO.
    /// </summary>
    public static Models.ProhibitingPolicyRule Map(ProhibitingPolicyRuleDto rule)
    {
        ArgumentNullException.ThrowIfNull(rule, nameof(rule));
        return new Models.ProhibitingPolicyRule
        {
            PolicyId = rule.PolicyId,
            Module = rule.Module,
            EntityType = rule.EntityType,
            ActionType = rule.ActionType,
            RuleParams = rule.RuleParams,
        };
    }
}
