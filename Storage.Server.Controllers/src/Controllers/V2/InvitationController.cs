/*
 * Manages invitation links: it lists, creates, updates and deletes them, and validates a code.
 * Each managing action resolves the caller through GetActualCurrentUser and hands that user to
 * IConfirmService, which does the work. Only List checks customer access in the controller itself.
 * Authorize is applied to each action rather than to the class, and Validate carries neither
 * Authorize nor a permission attribute.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.Response;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Impl.Confirms;

namespace Storage.Server.Controllers.Controllers.V2
{
    [Route("api/v2/[controller]")]
    public class InvitationController : BaseControllerV2
    {
        private readonly IConfirmService _confirmService;
        private readonly ICustomerScopeAccessService _customerScopeAccessService;
        /// <summary>
        /// Used only by GetActualCurrentUser to resolve the caller.
        /// </summary>
        private readonly IUserRepository _userRepository;

        public InvitationController(IConfirmService confirmService,
            ICustomerScopeAccessService customerScopeAccessService,
            IUserRepository userRepository)
        {
            _confirmService = confirmService;
            _customerScopeAccessService = customerScopeAccessService;
            _userRepository = userRepository;
        }

        /// <summary>
        /// Получить список ссылок-приглашений.
        /// </summary>
        [Authorize]
        [HttpGet]
        [Route("")]
        [RequiresPermission("filials.invite_links.management")]
        public IActionResult List([FromQuery] int? customerId)
        {
            var currentUser = this.GetActualCurrentUser();
            // With no customerId, the caller's own customer is used. For example, a user of
            // customer 7 who omits the parameter has both the HasAccess check and the service call
            // run against 7, and Forbidden is thrown if access to 7 is denied.
            var effectiveCustomerId = customerId ?? currentUser.CustomerId;
            if (!_customerScopeAccessService.HasAccess(currentUser, effectiveCustomerId))
                throw new ApiException(ApiStatusCode.Forbidden, StatusMessageCode.NoRights);

            var response = _confirmService.GetInvitations(currentUser, effectiveCustomerId);

            return Ok(new DataListApiResponse<IEnumerable<InvitationData>>(response));
        }

        /// <summary>
        /// Получить ссылку-приглашение.
        /// </summary>
        [Obsolete("Удалить как перейдут на Post")]
        [Authorize]
        [HttpGet]
        [Route("link")]
        [RequiresPermission("filials.invite_links.management")]
        public IActionResult Link([FromQuery] string name, DateTime? date)
        {
            // Query-string variant of link creation that takes only a name and an optional date,
            // while PostLink takes a full InvitationData body. Both wrap the returned string in
            // DataApiResponse.
            var currentUser = this.GetActualCurrentUser();
            var response = _confirmService.CreateInvitation(currentUser, name, date);

            return Ok(new DataApiResponse<string>(response));
        }

        [Authorize]
        [HttpPost]
        [Route("link")]
        [RequiresPermission("filials.invite_links.management")]
        public IActionResult PostLink([FromBody] InvitationData data)
        {
            var currentUser = this.GetActualCurrentUser();
            var response = _confirmService.CreateInvitation(currentUser, data);

            return Ok(new DataApiResponse<string>(response));
        }

        /// <summary>
        /// Применить ссылку-приглашение.
        /// </summary>
        [HttpGet]
        [Route("validate")]
        public IActionResult Validate([FromQuery] string code)
        {
            // Takes only the code from the query and returns the service result unwrapped, while
            // the other reading actions wrap their data in an API response type.
            var response = _confirmService.ValidateInvitation(code);

            return Ok(response);
        }

        /// <summary>
        /// Удалить ссылку-приглашение.
        /// </summary>
        [Authorize]
        [HttpDelete]
        [Route("")]
        [RequiresPermission("filials.invite_links.management")]
        public IActionResult Delete([FromQuery] string code)
        {
            // Unlike List, this action does no customer access check in the controller before
            // deleting by code.
            var currentUser = this.GetActualCurrentUser();
            _confirmService.DeleteInvitation(code, currentUser);

            return Ok();
        }

        [Authorize]
        [HttpPost]
        [Route("")]
        [RequiresPermission("filials.invite_links.management")]
        public IActionResult Update([FromBody] InvitationData data)
        {
            // Update is bound to POST on the base route, while Delete uses DELETE on the same
            // route and reads the code from the query.
            var currentUser = this.GetActualCurrentUser();
            _confirmService.UpdateInvitation(data, currentUser);
            return Ok();
        }

        private User GetActualCurrentUser()
        {
            // Resolves the user through CurrentUserHelper with the repository instead of returning
            // CurrentUser as is. Every action except Validate calls this.
            return CurrentUserHelper.GetActualCurrentUser(CurrentUser, _userRepository);
        }
    }
}
