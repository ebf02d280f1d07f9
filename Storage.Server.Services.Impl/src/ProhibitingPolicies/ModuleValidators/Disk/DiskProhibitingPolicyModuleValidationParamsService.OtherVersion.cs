/*
 * Checks and normalizes the parameters of a disk-module prohibition before it is accepted. The
 * public method accepts only the share action and hands the rule to the share validator. The share
 * validator walks the rule's parameters, rejects unknown parameter types and enum values, and
 * trims access-type and directory-type lists to the values the built-in prohibition catalog allows
 * for sharing directories. Bad parameters become an unsuccessful result carrying the message
 * instead of an exception, but unknown actions and failed catalog lookups still throw.
 */
#region using

using Storage.Server.Contracts;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.ProhibitingPolicies;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal.ProhibitingPolicies;
using Storage.Server.Dal.ProhibitingPolicies.Models;
using Storage.Server.Dal.ProhibitingPolicies.Models.ProhibitionModuleActions;
using Storage.Server.Dal.ProhibitingPolicies.Services;

#endregion

namespace Storage.Server.Services.Impl.ProhibitingPolicies.ModuleValidators.Disk;

/// <summary>
/// Валидатор из запретов для модуля диска
/// </summary>
public sealed class DiskProhibitingPolicyModuleValidationParamsService : IProhibitingPolicyModuleValidationParamsService
{

    #region private methods
        
    /// <summary>
    /// The rule is modified in place because parameter values are replaced by their filtered lists,
    /// so after a successful result the caller's rule holds only permitted values.
    /// </summary>
    private static RuleParamsValidationResult ValidateShareAccessRule(ProhibitingPolicyRule prohibition)
    {
        var errors = new List<string>();
        
        // Only ArgumentException is caught, so the first bad parameter ends the loop and yields a
        // single error message. Exceptions from the Single lookups, such as a missing catalog
        // entry, propagate.
        try
        {
            var ruleParams = prohibition.RuleParams;

            foreach (var actionParam in ruleParams)
            {
                // Базовая валидация на существующие типы параметров
                if (!Enum.IsDefined(actionParam.ParamType))
                    throw new ArgumentException($"Key {actionParam.ParamType} is invalid");

                // Allowed values are taken from the catalog entry for sharing directories,
                // whatever entity type the rule itself targets.
                var actionParams = ProhibitingPoliciesService.Prohibitions.Single(p => p.Module == Modules.Disk)
                    .Actions.Single(a => a.ActionCode == DiskEntities.Actions.Share)
                    .Entities.Single(moduleActionEntity => moduleActionEntity.EntityType == EntityTypes.Directory)
                    .Params;

                // Parameter types other than AccessType and DirectoryType pass through unchanged
                // once their type is known to be defined.
                switch (actionParam.ParamType)
                {
                    case ProhibitionParamTypes.AccessType:
                    {
                        var values = (List<AccessType>)actionParams
                            .Single(actionParam => actionParam.ParamType == ProhibitionParamTypes.AccessType)
                            .Value;
                        
                        var allowedValues = Enum.GetValues<AccessType>().ToHashSet();
                        var accessTypes = actionParam.GetValue<List<AccessType>>();
                        
                        // Each value must be a defined AccessType, and an out-of-range number
                        // stops validation with an error that names its integer value.
                        foreach (var accessType in accessTypes)
                        {
                            if (allowedValues.Contains(accessType) == false)
                                throw new ArgumentException($"Params {(int) accessType} is unknown access type");
                        }
                        
                        // Defined values that the catalog does not list are dropped without an
                        // error. For example, a list of three access types of which the catalog
                        // lists two is cut to those two.
                        accessTypes.RemoveAll(accessType => values.Contains(accessType) == false);
                        actionParam.Value = accessTypes;
                        break;
                    }
                    case ProhibitionParamTypes.DirectoryType:
                    {
                        var values = (List<DirectoryType>)actionParams
                            .Single(actionParam => actionParam.ParamType == ProhibitionParamTypes.DirectoryType)
                            .Value;

                        var allowedValues = Enum.GetValues<DirectoryType>().ToHashSet();
                        var directoryTypes = actionParam.GetValue<List<DirectoryType>>();
                        
                        foreach (var directoryType in directoryTypes)
                        {
                            if (allowedValues.Contains(directoryType) == false)
                                throw new ArgumentException($"Params {(int) directoryType} is unknown directory type");
                        }

                        // Directory types are filtered the same way as access types: if the rule
                        // lists two directory types and the catalog allows only the first, the
                        // stored list keeps just that one.
                        directoryTypes.RemoveAll(directoryType => values.Contains(directoryType) == false);
                        actionParam.Value = directoryTypes;
                        break;
                    }
                }
            }
            
            prohibition.RuleParams = ruleParams;
        }
        catch (ArgumentException e)
        {
            errors.Add(e.Message);
        }
        
        if (errors.Count > 0)
        {
            return RuleParamsValidationResult.Unsuccessful(errors);
        }
        
        // Возвращаем позитивный результат
        return RuleParamsValidationResult.Successful();
    }
    
    #endregion

    #region public methods
    /// <inheritdoc />
    public RuleParamsValidationResult ValidateProhibition(ProhibitingPolicyRule prohibition)
    {
        ArgumentNullException.ThrowIfNull(prohibition);
        
        // Only the share action has a validator in this module, and any other action is a bad
        // request with code 51027.
        switch (prohibition.ActionType)
        {
            case DiskEntities.Actions.Share:
                return ValidateShareAccessRule(prohibition);
            default:
                throw new ApiException(ApiStatusCode.BadRequest, 51027,
                    $"Неизвестное действие {prohibition.ActionType} для модуля {prohibition.Module}.");
        }
    }
    #endregion
}
