/*
 * Validates the parameters of a prohibiting policy rule by passing the rule to the validator
 * registered for its module and returning that validator's result unchanged.
 */
using Autofac.Features.Indexed;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Dal.ProhibitingPolicies.Models;
using Storage.Server.Dal.ProhibitingPolicies.Services;

namespace Storage.Server.Services.Impl.ProhibitingPolicies;

public sealed class ProhibitingPolicyValidationService : IProhibitingPolicyValidationService
{
  private readonly IIndex<Modules, IProhibitingPolicyModuleValidationParamsService> _validators;

  public ProhibitingPolicyValidationService(
    IIndex<Modules, IProhibitingPolicyModuleValidationParamsService> validators)
  {
    _validators = validators;
  }

  public RuleParamsValidationResult ValidateProhibition(ProhibitingPolicyRule prohibition)
  {
    ArgumentNullException.ThrowIfNull(prohibition);

    // A module with no registered validator throws NotImplementedException instead of returning a
    // failed validation result.
    if (_validators.TryGetValue(prohibition.Module, out var validator))
      return validator.ValidateProhibition(prohibition);

    throw new NotImplementedException($"No validator implemented for module: {prohibition.Module}");
  }
}
