using Storage.Server.Dal.ProhibitingPolicies.Models;

namespace Storage.Server.Dal.ProhibitingPolicies.Services;

/// <summary>
/// Сервис валидации правила политики
/// </summary>
public interface IProhibitingPolicyValidationService
{
	/// <summary>
	/// Проверить запрет
	/// </summary>
	RuleParamsValidationResult ValidateProhibition(ProhibitingPolicyRule prohibition);
}
