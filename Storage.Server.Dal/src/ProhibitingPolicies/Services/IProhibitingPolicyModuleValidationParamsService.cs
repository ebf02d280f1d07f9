using Storage.Server.Dal.ProhibitingPolicies.Models;

namespace Storage.Server.Dal.ProhibitingPolicies.Services;

/// <summary>
/// Сервис валидации параметров правила политик модулей
/// </summary>
public interface IProhibitingPolicyModuleValidationParamsService
{
	/// <summary>
	/// Проверить запрет
	/// </summary>
	RuleParamsValidationResult ValidateProhibition(ProhibitingPolicyRule prohibition);
}
