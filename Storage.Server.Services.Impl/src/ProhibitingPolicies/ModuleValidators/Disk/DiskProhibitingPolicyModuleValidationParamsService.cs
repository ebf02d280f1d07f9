/*
 * Checks a disk-module prohibition rule against a static catalog of allowed actions, entities and
 * parameters. ValidateProhibition routes by action code and entity type. Supported combinations go
 * to ValidateRuleParams, unsupported entity types give an unsuccessful result, and unknown codes
 * throw ApiException. ValidateRuleParams gets the allowed parameters from TryGetAllowedParams and
 * strips the rule of any others. It then passes each remaining parameter to its registered
 * handler's Normalize, collecting every error message instead of stopping at the first.
 */
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal.ProhibitingPolicies.Models;
using Storage.Server.Dal.ProhibitingPolicies.Services;
using Storage.Server.Services.Impl.ProhibitingPolicies.ParamHandlers;

namespace Storage.Server.Services.Impl.ProhibitingPolicies.ModuleValidators.Disk;

/// <summary>
/// Сервис для валидации параметров запрета для модуля диска
/// </summary>
public sealed class DiskProhibitingPolicyModuleValidationParamsService : IProhibitingPolicyModuleValidationParamsService
{
    /// <inheritdoc />
    public RuleParamsValidationResult ValidateProhibition(ProhibitingPolicyRule prohibition)
    {
        ArgumentNullException.ThrowIfNull(prohibition);
        
        // Only the listed codes are accepted. For 100004 the entity must be File or Folder, and
        // for 100003 it must be File. The complementary guards turn other entity types into a
        // validation failure rather than the exception in the default branch.
        switch (prohibition.ActionType)
        {
            case 100001:
                return ValidateRuleParams(prohibition);
            case 100002:
                return ValidateRuleParams(prohibition);
            case 100004
                when prohibition.EntityType is Contracts.EntityTypes.File or Contracts.EntityTypes.Folder:
                return ValidateRuleParams(prohibition);
            case 100004
                when prohibition.EntityType is not (Contracts.EntityTypes.File or Contracts.EntityTypes.Folder):
                return RuleParamsValidationResult.Unsuccessful([
                    $"Entity {prohibition.EntityType} is not supported for action {prohibition.ActionType}"
                ]);
            case 100003 when prohibition.EntityType is Contracts.EntityTypes.File:
                return ValidateRuleParams(prohibition);
            case 100003 when prohibition.EntityType is not Contracts.EntityTypes.File:
                return RuleParamsValidationResult.Unsuccessful([
                    $"Entity {prohibition.EntityType} is not supported for action {prohibition.ActionType}"
                ]);
            default:
                throw new ApiException(ApiStatusCode.BadRequest, 51027,
                    $"Неизвестное действие {prohibition.ActionType} для модуля {prohibition.Module}.");
        }
    }

    private static RuleParamsValidationResult ValidateRuleParams(ProhibitingPolicyRule prohibition)
    {
        var errors = new List<string>();
        
        // This is false when the catalog lacks the module, an action with this code, or this
        // entity type under such an action.
        if (!TryGetAllowedParams(prohibition, out var allowedParams))
        {
            return RuleParamsValidationResult.Unsuccessful([
                $"Entity {prohibition.EntityType} is not supported for action {prohibition.ActionType}"
            ]);
        }
        
        // Удаляем лишние параметры
        var ruleParams = prohibition.RuleParams;
        // RemoveAll edits the rule's own list in place, so unknown parameters are removed even if
        // validation later fails. Every parameter left is a key of allowedParams, so the indexer
        // below always finds it.
        ruleParams.RemoveAll(param => !allowedParams.ContainsKey(param.ParamType));
        
        // Проверяем все параметры запрета через их обработчики
        foreach (var param in ruleParams)
        {
            var templateParam = allowedParams[param.ParamType];

            // A parameter with no handler is reported, and the loop goes on to check the rest.
            if (!ProhibitionParamHandlers.TryGet(param.ParamType, out var handler))
            {
                errors.Add($"Param {param.ParamType} has no handler");
                continue;
            }

            // Only ArgumentException and JsonException become messages; any other exception
            // propagates to the caller.
            try
            {
                // Вызываем нормализацию, которая по факту проверит параметры
                handler.Normalize(param, templateParam);
            }
            catch (Exception exception) when (exception is ArgumentException or JsonException)
            {
                errors.Add(exception.Message);
            }
        }

        if (errors.Count > 0)
        {
            return RuleParamsValidationResult.Unsuccessful(errors);
        }

        prohibition.RuleParams = ruleParams;
        return RuleParamsValidationResult.Successful();
    }

    private static bool TryGetAllowedParams(ProhibitingPolicyRule prohibition,
        out Dictionary<Contracts.ProhibitingPolicies.ProhibitionParamTypes, Dal.ProhibitingPolicies.Models.ProhibitionModuleActions.ModuleActionEntityParam>? allowedParams)
    {
        // With no matching module, action ends up null and the method reports false.
        var module = ProhibitingPoliciesService.Prohibitions
            .FirstOrDefault(module => module.Module == prohibition.Module);

        var action = module?.Actions
            .Where(action => action.ActionCode == prohibition.ActionType)
            .SelectMany(action => action.Entities)
            .FirstOrDefault(entity => entity.EntityType == prohibition.EntityType);

        // ToDictionary throws if the catalog repeats a ParamType for one entity.
        allowedParams = action?.Params.ToDictionary(param => param.ParamType);

        return action is not null;
    }
}
