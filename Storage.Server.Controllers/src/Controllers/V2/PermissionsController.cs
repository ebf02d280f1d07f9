/*
 * Returns the permission codes of the calling user, as computed by IUserPermissionService, for any
 * authenticated caller.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Models.V2.Permissions;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.PermissionRoles;

namespace Storage.Server.Controllers.Controllers.V2 {
	[Authorize]
	[Route("api/v2/permissions")]
	public sealed class PermissionsController : BaseController {
		private readonly IUserPermissionService _userPermissionService;
		private readonly IUserRepository _userRepository;

		public PermissionsController(IUserPermissionService userPermissionService, IUserRepository userRepository) {
			_userPermissionService = userPermissionService;
			_userRepository = userRepository;
		}

		[HttpGet]
		[Route("current")]
		public IActionResult GetCurrent() {
			// The user is reloaded from the repository when possible, and CurrentUser is used as a
			// fallback when no stored record is found.
			var user = _userRepository.Get(CurrentUser.Id) ?? CurrentUser;
			return Ok(new CurrentPermissionsResponse {
				Permissions = _userPermissionService.GetPermissionCodes(user)
			});
		}
	}
}
