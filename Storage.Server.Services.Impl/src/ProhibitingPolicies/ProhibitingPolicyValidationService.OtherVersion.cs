/*
 * Validates a prohibition by picking the parameter validator registered for the prohibition's
 * module and returning that validator's result unchanged.
 */
#region using

using Storage.Server.Contracts.Chat.V2.Contacts;
using Autofac.Features.Indexed;
using Storage.Server.Dal.ProhibitingPolicies.Models;
using Storage.Server.Dal.ProhibitingPolicies.Services;

#endregion

namespace Storage.Server.Services.Impl.ProhibitingPolicies;

/// <summary>
/// Сервис валидации политик запрета
/// </summary>
public sealed class ProhibitingPolicyValidationService : IProhibitingPolicyValidationService
{
    /// <summary>
    /// Конструктор
    /// </summary>
    public ProhibitingPolicyValidationService(
        IIndex<Modules, IProhibitingPolicyModuleValidationParamsService> validators
    )
    {
        _validators = validators;
    }

    #region fields
    private readonly IIndex<Modules, IProhibitingPolicyModuleValidationParamsService> _validators;
    #endregion

    #region public methods
    /// <inheritdoc />
    public RuleParamsValidationResult ValidateProhibition(ProhibitingPolicyRule prohibition)
    {
        ArgumentNullException.ThrowIfNull(prohibition);

        // A module without a keyed validator throws NotImplementedException instead of returning
        // an unsuccessful result, so only modules with a registration can be validated.
        if (_validators.TryGetValue(prohibition.Module, out var validator))
            return validator.ValidateProhibition(prohibition);

        throw new NotImplementedException($"No validator implemented for module: {prohibition.Module}");
    }
    #endregion
}
