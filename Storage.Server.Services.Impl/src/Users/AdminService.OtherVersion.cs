/*
 * Decides whether a set of roles grants administrator rights over a customer. A Boss role always
 * does. A role linked to a permission role does when it belongs to that exact customer and its
 * type carries both the SystemRole and Administrator flags. A plain CustomerAdmin role does when
 * the customer tree service reports the customer inside its own customer's tree. Permission-role
 * types are fetched in one repository call before the roles are walked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.PermissionRoles;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Users;
using Storage.Server.Dal.PermissionRoles;

namespace Storage.Server.Services.Impl.Users;

public sealed class AdminService : IAdminService
{
	/// <summary>
	/// Initializes a new instance of <see cref="AdminService"/>.
	/// </summary>
	public AdminService(ICustomerTreeService customerTreeService, IPermissionRoleRepository permissionRoleRepository)
	{
		_customerTreeService = customerTreeService;
		_permissionRoleRepository = permissionRoleRepository;
	}

	/// <summary>
	/// See <see cref="IAdminService.IsAdmin(IEnumerable{Role}, int)"/>.
	/// </summary>
	public bool IsAdmin(IEnumerable<Role> roles, int customerId)
	{
		// Roles are materialized once because they are enumerated twice, once for the id lookup
		// and once in the loop. A null input becomes empty and yields false.
		var rolesArray = roles as Role[] ?? roles?.ToArray() ?? Array.Empty<Role>();

		if (!rolesArray.FastAny())
		{
			return false;
		}

		Dictionary<long, PermissionRoleType> permissionRoleTypes = GetPermissionRoleTypes(rolesArray);

		foreach (Role role in rolesArray)
		{
			if (role.Type == RoleType.Boss)
			{
				return true;
			}

			// Apart from Boss, a role with no customer never grants access.
			if (!role.CustomerId.HasValue)
			{
				continue;
			}

			if (role.PermissionRoleId.HasValue)
			{
				if (role.CustomerId.Value == customerId &&
					IsSystemAdminPermissionRole(role.PermissionRoleId.Value, permissionRoleTypes))
				{
					return true;
				}
			}
			else
			{
				if (role.Type == RoleType.CustomerAdmin &&
					_customerTreeService.ContainsTree(role.CustomerId.Value, customerId))
				{
					return true;
				}
			}
		}

		return false;
	}

	/// <summary>
	/// See <see cref="IAdminService.IsAdmin(User, int)"/>.
	/// </summary>
	public bool IsAdmin(User user, int customerId)
	{
		ArgumentNullException.ThrowIfNull(user);

		return IsAdmin(user.Roles, customerId);
	}

	private Dictionary<long, PermissionRoleType> GetPermissionRoleTypes(IEnumerable<Role> roles)
	{
		// Duplicate ids are removed before the repository query, and with no ids the repository is
		// not called.
		var ids = roles.Where(x => x.PermissionRoleId.HasValue)
			.Select(x => x.PermissionRoleId.GetValueOrDefault())
			.Distinct()
			.ToList();

		if (!ids.FastAny())
		{
			return new Dictionary<long, PermissionRoleType>(0);
		}

		return _permissionRoleRepository.GetByIds(ids)
			.ToDictionary(x => x.Id, x => x.Type);
	}

	private static bool IsSystemAdminPermissionRole(long permissionRoleId, Dictionary<long, PermissionRoleType> permissionRoleTypes)
	{
		const PermissionRoleType systemAdminType = PermissionRoleType.SystemRole | PermissionRoleType.Administrator;

		// Both flags must be present: SystemRole alone fails, while SystemRole together with
		// Administrator, plus any other flags, passes.
		return permissionRoleTypes.TryGetValue(permissionRoleId, out PermissionRoleType type) && (type & systemAdminType) == systemAdminType;
	}

	private readonly ICustomerTreeService _customerTreeService;
	private readonly IPermissionRoleRepository _permissionRoleRepository;
}
