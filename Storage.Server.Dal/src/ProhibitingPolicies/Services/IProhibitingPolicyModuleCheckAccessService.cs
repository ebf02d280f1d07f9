using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;

namespace Storage.Server.Dal.ProhibitingPolicies.Services;

/// <summary>
/// Сервис проверки доступа политик модулей
/// </summary>
public interface IProhibitingPolicyModuleCheckAccessService
{
	/// <summary>
	/// Проверить действие по правилу политики
	/// </summary>
	void CheckAccessModuleActionRule(CheckAccessActionRequest request);

	/// <summary>
	/// Разрешено ли действие
	/// </summary>
	bool IsAccessModuleActionAllowed(CheckAccessActionRequest request);
}
