/*
 * Serves endpoints that read, grant and revoke a module's access for users and roles within a
 * customer scope. Every action needs the "filials.modules.management" permission. Each handler
 * first runs the private validation helpers against ICustomerScopeAccessService, then calls
 * IModuleAccessService and maps the results to CatalogValue id/name pairs in an
 * AccessRightsResponceModel. GET actions take an optional customer id that defaults to the
 * caller's own. POST and DELETE check the caller's own customer, then the customer of each target
 * user or role.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2.ModuleAccess;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Auth;
using Storage.Server.Contracts.Entities;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Users;

namespace Storage.Server.Controllers.Controllers.V2;

[Authorize]
[Route("api/v2/[controller]")]
public class ModuleAccessController : BaseControllerV2
{
    private readonly IModuleAccessService _moduleAccessService;
    private readonly IUserService _userService;
    private readonly IRoleService _roleService;
    private readonly ICustomerScopeAccessService _customerScopeAccessService;

    public ModuleAccessController(IModuleAccessService moduleAccessService, IUserService userService,
        IRoleService roleService, ICustomerScopeAccessService customerScopeAccessService)
    {
        _moduleAccessService = moduleAccessService;
        _userService = userService;
        _roleService = roleService;
        _customerScopeAccessService = customerScopeAccessService;
    }

    /// <summary>
    /// The body does no work: a 200 response only means the caller got past the authorization and
    /// permission attributes, so a client can use it to probe its access.
    /// </summary>
    [HttpGet]
    [Route("user")]
    [RequiresPermission("filials.modules.management")]
    public IActionResult CheckRights([FromQuery] Modules module)         
    {
        return Ok();
    }

    [HttpGet]
    [Route("users")]
    [RequiresPermission("filials.modules.management")]
    public  IActionResult GetUsersRights([FromQuery] Modules module, int? customerId = null)
    {
        // Validate replaces a missing customerId with the caller's customer; e.g. a request
        // without customerId from a user of customer 7 lists the module's users for customer 7.
        customerId = Validate(module, customerId);

        var response = new AccessRightsResponceModel
        {
            Items = _moduleAccessService.GetUsers(module, customerId == null ? null : (long) customerId).Select(x => new CatalogValue { Id = x.Id, Name = x.Name }).ToList()
        };

        return Ok(response);
    }

    [HttpGet]
    [Route("roles")]
    [RequiresPermission("filials.modules.management")]
    public  IActionResult GetRolesRights([FromQuery] Modules module, int? customerId = null)
    {            
        customerId = Validate(module, customerId);

        var items = _moduleAccessService.GetRoles(module, customerId == null ? null : (long)customerId).Select(x => new CatalogValue { Id = x.Id, Name = x.Name}).ToList();
        var response = new AccessRightsResponceModel {Items = items};

        return Ok(response);
    }

    /// <summary>
    /// Scope is checked before the module, so an out-of-scope caller gets NoRights (NotAcceptable)
    /// even when module is None.
    /// </summary>
    private int? Validate(Modules module, int? customerId)
    {
        customerId ??= CurrentUser.CustomerId;
        if (!_customerScopeAccessService.HasAccess(CurrentUser, customerId.Value))
            throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCode.NoRights, "NoRights");
        if (module == Modules.None)
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.EmptyParameter, "EmptyParameter");

        return customerId;
    }

    [HttpPost]
    [Route("users")]
    [RequiresPermission("filials.modules.management")]
    public IActionResult AddUsersRights([FromBody] AddRightsRequestModel request)
    {
        // Validate must run first so that a null body is rejected before ValidateUsers reads
        // request.Ids.
        Validate(request);
        ValidateUsers(request);

        var response = new AccessRightsResponceModel
        {
            Items = _moduleAccessService.AddUsersAccess(request.Module, request.Ids, CurrentUser).Select(x => new CatalogValue { Id = x.Id, Name = x.Name }).ToList()
        };

        return Ok(response);
    }

    [HttpPost]
    [Route("roles")]
    [RequiresPermission("filials.modules.management")]
    public IActionResult AddRolesRights([FromBody] AddRightsRequestModel request)
    {
        Validate(request);
        ValidateRoles(request);

        var items = _moduleAccessService.AddRolesAccess(request.Module, request.Ids, CurrentUser).Select(x => new CatalogValue { Id = x.Id, Name = x.Name }).ToList();
        var response = new AccessRightsResponceModel {Items = items};

        return Ok(response);
    }

    [HttpDelete]
    [Route("users")]
    [RequiresPermission("filials.modules.management")]
    public IActionResult DeleteUsersRights([FromBody] AddRightsRequestModel request)
    {
        Validate(request);
        ValidateUsers(request);

        // Deletion returns an empty 200 rather than the remaining list of users.
        _moduleAccessService.DeleteUsersAccess(request.Module, request.Ids);

        return Ok();
    }

    [HttpDelete]
    [Route("roles")]
    [RequiresPermission("filials.modules.management")]
    public IActionResult DeleteRolesRights([FromBody] AddRightsRequestModel request)
    {
        Validate(request);
        ValidateRoles(request);

        _moduleAccessService.DeleteRolesAccess(request.Module, request.Ids);

        return Ok();
    }

    /// <summary>
    /// Shared by POST and DELETE. Unlike the GET overload, it checks only the caller's own
    /// customer, because the targets' customers are checked per id by ValidateUsers or
    /// ValidateRoles.
    /// </summary>
    private void Validate(AddRightsRequestModel request)
    {
        if (request == null)
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.EmptyParameter, "EmptyParameter");

        if (request.Module == Modules.None)
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.EmptyParameter, "EmptyParameter");

        if (!_customerScopeAccessService.HasAccess(CurrentUser, CurrentUser.CustomerId))
            throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCode.NoRights, "NoRights");
    }

    private void ValidateUsers(AddRightsRequestModel request)
    {
        // Users are loaded in one batch, and only the customers of the users that GetByIds returns
        // are checked.
        var customerIds = _userService.GetByIds(request.Ids, false).Select(x => x.CustomerId).ToList();
        if (customerIds.Any(x => !_customerScopeAccessService.HasAccess(CurrentUser, x)))
            throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCode.NoRights, "NoRights");
    }

    private void ValidateRoles(AddRightsRequestModel request)
    {
        // Roles are fetched one at a time. A role whose CustomerId is null fails the check, so
        // such roles cannot be granted or revoked here. Any stops at the first failing role.
        var customerIds = request.Ids.Select(x => _roleService.GetRole(x)).Select(x => x.CustomerId).ToList();
        if (customerIds.Any(x => !x.HasValue || !_customerScopeAccessService.HasAccess(CurrentUser, x.Value)))
            throw new ApiException(ApiStatusCode.NotAcceptable, ErrorCode.NoRights, "NoRights");
    }
}
