/*
 * Exposes CRUD endpoints for permission roles, plus endpoints for the catalogue of permissions and
 * for each role's permission codes. Every action except shortinfo requires a named permission
 * through RequiresPermission, and shortinfo needs only an authenticated user. Most actions go
 * through IPermissionRoleService. Shortinfo reads IPermissionRoleRepository directly and returns
 * only ids and names. The private MapToModel and MapFromModel methods convert between service
 * details and API models.
 */
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2.Common;
using Storage.Server.Controllers.Models.V2.PermissionRoles;
using Storage.Server.Dal.PermissionRoles;
using Storage.Server.Dal.PermissionRoles.Entities;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Services.PermissionRoles.Entities;

namespace Storage.Server.Controllers.Controllers.V2 {
	[Authorize]
	[Route("api/v2/permission-roles")]
	public sealed class PermissionRolesController : BaseControllerV2 {
		private readonly IPermissionRoleService _permissionRoleService;
		private readonly IPermissionRoleRepository _permissionRoleRepository;

		public PermissionRolesController(IPermissionRoleService permissionRoleService, IPermissionRoleRepository permissionRoleRepository) {
			_permissionRoleService = permissionRoleService;
			_permissionRoleRepository = permissionRoleRepository;
		}

		[HttpGet]
		[RequiresPermission("permission_roles.read")]
		public IActionResult GetList([FromQuery] string query) {
			var result = _permissionRoleService.GetList(query);
			return Ok(result.Select(MapToModel).ToList());
		}

		[HttpPost("list")]
		[RequiresPermission("permission_roles.read")]
		public IActionResult GetList([FromBody] PermissionRoleListRequest request) {
			// This does the same work as the GET overload with the query taken from the body, and
			// a null body is treated as no query.
			return Ok(_permissionRoleService.GetList(request?.Query).Select(MapToModel).ToList());
		}

		/// <summary>
		/// Короткий список ролей разрешений (без пагинации). Без фильтра требуемых разрешений —
		/// доступен любому аутентифицированному пользователю.
		/// </summary>
		[HttpGet("shortinfo")]
		public IActionResult GetShortInfoList([FromQuery] string query = null) {
			// A blank or whitespace query becomes a null filter; any other query is trimmed before
			// the repository sees it.
			var filter = string.IsNullOrWhiteSpace(query) ? null : query.Trim();
			var result = _permissionRoleRepository.GetList(filter);
			return Ok(result.Select(x => new ShortInfoModel { Id = x.Id, Name = x.Name }).ToList());
		}

		[HttpGet("{id:long}")]
		[RequiresPermission("permission_roles.read")]
		public IActionResult Get(long id) {
			var result = _permissionRoleService.Get(id);
			return Ok(MapToModel(result));
		}

		[HttpPost]
		[RequiresPermission("permission_roles.create")]
		public IActionResult Create([FromBody] PermissionRoleModel model) {
			if (model == null) {
				// A missing body is rejected with error code 51012, the same code that Update and
				// UpdatePermissionRolePermissions use.
				throw new ApiException(ApiStatusCode.BadRequest, 51012, "EmptyParameter");
			}

			var result = _permissionRoleService.Create(MapFromModel(model));
			return Ok(MapToModel(result));
		}

		[HttpPut("{id:long}")]
		[RequiresPermission("permission_roles.update")]
		public IActionResult Update(long id, [FromBody] PermissionRoleModel model) {
			if (model == null) {
				throw new ApiException(ApiStatusCode.BadRequest, 51012, "EmptyParameter");
			}

			var role = MapFromModel(model);
			// The route id always overrides any Id sent in the body.
			role.Id = id;
			var result = _permissionRoleService.Update(role);
			return Ok(MapToModel(result));
		}

		[HttpDelete("{id:long}")]
		[RequiresPermission("permission_roles.delete")]
		public IActionResult Delete(long id) {
			_permissionRoleService.Delete(id);
			return Ok();
		}

		[HttpGet("permissions")]
		[RequiresPermission("permission_roles.read")]
		public IActionResult GetPermissions() {
			var result = _permissionRoleService.GetPermissions();
			return Ok(result.Select(MapToModel).ToList());
		}

		[HttpGet("{id:long}/permissions")]
		[RequiresPermission("permission_roles.read")]
		public IActionResult GetPermissionRolePermissions(long id) {
			return Ok(_permissionRoleService.GetPermissionCodes(id));
		}

		[HttpPut("{id:long}/permissions")]
		[RequiresPermission("permission_roles.permissions.management")]
		public IActionResult UpdatePermissionRolePermissions(long id, [FromBody] UpdatePermissionRolePermissionsRequest request) {
			if (request == null) {
				throw new ApiException(ApiStatusCode.BadRequest, 51012, "EmptyParameter");
			}
			if (request.PermissionCodes == null) {
				// Only null is rejected here; an empty list passes through to
				// UpdatePermissionCodes.
				throw new ApiException(ApiStatusCode.BadRequest, 51012, "PermissionCodes");
			}

			_permissionRoleService.UpdatePermissionCodes(id, request.PermissionCodes.ToList());
			// The response re-reads the codes after the update, so it shows what was stored rather
			// than echoing the request.
			return Ok(_permissionRoleService.GetPermissionCodes(id));
		}

		/// <summary>
		/// A null PermissionCodes list becomes an empty array, so clients never receive null for
		/// this field.
		/// </summary>
		private static PermissionRoleModel MapToModel(PermissionRoleDetails role) {
			return new PermissionRoleModel {
				Id = role.Id,
				Name = role.Name,
				Description = role.Description,
				Type = role.Type,
				PermissionCodes = role.PermissionCodes?.ToArray() ?? System.Array.Empty<string>()
			};
		}

		private static PermissionModel MapToModel(PermissionDetails permission) {
			return new PermissionModel {
				Code = permission.Code,
				Description = permission.Description
			};
		}

		/// <summary>
		/// Type is not copied, so Create and Update never take a role type from the client.
		/// </summary>
		private static PermissionRoleDetails MapFromModel(PermissionRoleModel model) {
			return new PermissionRoleDetails {
				Id = model.Id,
				Name = model.Name,
				Description = model.Description,
				PermissionCodes = model.PermissionCodes?.ToList()
			};
		}
	}
}
