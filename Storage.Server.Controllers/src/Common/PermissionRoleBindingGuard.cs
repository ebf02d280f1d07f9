using System.Linq;

using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.PermissionRoles;
using Storage.Server.Dal.PermissionRoles;

namespace Storage.Server.Controllers.Common;

/// <summary>
/// Единые правила назначения роли прав на объекты: суперадминистратор вправе назначить
/// любую роль, остальные пользователи — только роль типа Default.
/// </summary>
public static class PermissionRoleBindingGuard
{
	/// <summary>
	/// Проверяет, вправе ли текущий пользователь назначить роль <paramref name="requestedPermissionRoleId" />.
	/// Если роль не задана или совпадает с уже назначенной (<paramref name="currentPermissionRoleId" />),
	/// проверка не выполняется.
	/// </summary>
	public static void EnsureCanBind(
		User? currentUser,
		long? requestedPermissionRoleId,
		long? currentPermissionRoleId,
		IPermissionRoleRepository permissionRoleRepository)
	{
		// An unchanged role passes even if the user could not assign it now.
		if (!requestedPermissionRoleId.HasValue || requestedPermissionRoleId == currentPermissionRoleId)
		{
			return;
		}

		if (currentUser?.IsSuperAdmin() == true)
		{
			return;
		}

		// A role id that is not found does not throw; only an existing non-Default role is
		// refused.
		var permissionRole = permissionRoleRepository
			.GetByIds(new List<long> { requestedPermissionRoleId.Value })
			.FirstOrDefault();
		if (permissionRole != null && permissionRole.Type != PermissionRoleType.Default)
		{
			throw new ApiException(
				ApiStatusCode.NotAcceptable,
				51006,
				"NoRights");
		}
	}
}
