using System.Collections.Generic;
using Storage.Server.Dal.ProhibitingPolicies.Dtos.Requests;

namespace Storage.Server.Dal.ProhibitingPolicies.Services;

/// <summary>
/// Сервис проверки доступа политик
/// </summary>
public interface IProhibitingPolicyCheckAccessService
{
	/// <summary>
	/// Проверить политику
	/// </summary>
	void CheckAccessAction(CheckAccessActionRequest request);

	/// <summary>
	/// Флаг разрешения действия
	/// </summary>
	bool IsAccessActionAllowed(CheckAccessActionRequest request);

	/// <summary>
	/// Идентификаторы категорий, которые необходимо скрыть
	/// </summary>
	IReadOnlyCollection<long> GetHiddenCategoryIds(CheckAccessActionRequest request);
}
