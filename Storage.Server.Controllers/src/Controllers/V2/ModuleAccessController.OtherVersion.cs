/*
 * Exposes HTTP endpoints that list, grant and revoke access to a module for users and for roles,
 * each guarded by the FilialsModulesManagement permission. Every action validates its input first
 * and only then calls IModuleAccessService. Reads take a module and an optional customer, which
 * defaults to the caller's own. Writes take a module and a list of ids in the body, and each id is
 * then checked through IUserService or IRoleService. All scope checks go through
 * ICustomerScopeAccessService against CurrentUser, and every failure is thrown as an ApiException.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2.ModuleAccess;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Users;

namespace Storage.Server.Controllers.Controllers.V2;

[Authorize]
[Route("api/v2/[controller]")]
public class ModuleAccessController(
    IModuleAccessService moduleAccessService,
    IUserService userService,
    IRoleService roleService,
    ICustomerScopeAccessService customerScopeAccessService) : BaseControllerV2
{
    private readonly IModuleAccessService _moduleAccessService = moduleAccessService;
    private readonly IUserService _userService = userService;
    private readonly IRoleService _roleService = roleService;
    private readonly ICustomerScopeAccessService _customerScopeAccessService = customerScopeAccessService;

    /// <summary>
    /// The response has no body, so success depends only on the request passing the route's
    /// attributes.
    /// </summary>
    [HttpGet]
    [Route("user")]
    [RequiresPermission(Alias.FilialsModulesManagement)]
    public IActionResult CheckRights([FromQuery] Modules module) => Ok();

    [HttpGet]
    [Route("users")]
    [RequiresPermission(Alias.FilialsModulesManagement)]
    public IActionResult GetUsersRights(
        [FromQuery] Modules module,
        int? customerId = null)
    {
        // Validate fills in the customer when none was given, so the service always receives the
        // customer that passed the scope check.
        customerId = Validate(module, customerId);
        // Service results are reduced to Id and Name pairs, the same shape every listing and add
        // action here returns.
        var result = new AccessRightsResponceModel
        {
            Items = _moduleAccessService
            .GetUsers(module, customerId)
            .Select(x => new CatalogValue
            {
                Id = x.Id,
                Name = x.Name,
            })
            .ToList()
        };

        return Ok(result);
    }

    [HttpGet]
    [Route("roles")]
    [RequiresPermission(Alias.FilialsModulesManagement)]
    public IActionResult GetRolesRights(
        [FromQuery] Modules module,
        int? customerId = null)
    {
        customerId = Validate(module, customerId);
        var items = _moduleAccessService
            .GetRoles(module, customerId)
            .Select(x => new CatalogValue
            {
                Id = x.Id,
                Name = x.Name,
            })
            .ToList();

        var result = new AccessRightsResponceModel
        {
            Items = items,
        };

        return Ok(result);
    }

    /// <summary>
    /// Scope is checked before the module, so a caller outside the customer's scope gets 406 even
    /// when the module is also missing.
    /// </summary>
    private int? Validate(Modules module, int? customerId)
    {
        // With no customerId in the query and a current user whose CustomerId is 7, access to
        // customer 7 is checked and 7 is returned.
        customerId ??= CurrentUser.CustomerId;
        if (!_customerScopeAccessService.HasAccess(CurrentUser, customerId.Value))
        {
            throw new ApiException(ApiStatusCode.Status406NotAcceptable, (int)ErrorCode.AccessDenied, "NoRights");
        }

        // A module value of 0 means no module was bound from the query, and it is rejected as an
        // empty parameter.
        if (module == 0)
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, (int)ErrorCode.Validation, "EmptyParameter");
        }

        return customerId;
    }

    [HttpPost]
    [Route("users")]
    [RequiresPermission(Alias.FilialsModulesManagement)]
    public IActionResult AddUsersRights([FromBody] AddRightsRequestModel request)
    {
        // The request-level checks run first, so a null body or a missing module fails before the
        // ids are looked up.
        Validate(request);

        ValidateUsers(request);

        // The current user is passed to the service together with the module and ids, and the
        // entries it returns are sent back.
        var result = new AccessRightsResponceModel
        {
            Items = _moduleAccessService
            .AddUsersAccess(
                request.Module,
                request.Ids,
                CurrentUser)
            .Select(x => new CatalogValue
            {
                Id = x.Id,
                Name = x.Name,
            })
            .ToList()
        };

        return Ok(result);
    }

    [HttpPost]
    [Route("roles")]
    [RequiresPermission(Alias.FilialsModulesManagement)]
    public IActionResult AddRolesRights([FromBody] AddRightsRequestModel request)
    {
        Validate(request);

        ValidateRoles(request);

        var items = _moduleAccessService
            .AddRolesAccess(
                request.Module,
                request.Ids,
                CurrentUser)
            .Select(x => new CatalogValue
            {
                Id = x.Id,
                Name = x.Name,
            })
            .ToList();

        var result = new AccessRightsResponceModel
        {
            Items = items,
        };

        return Ok(result);
    }

    [HttpDelete]
    [Route("users")]
    [RequiresPermission(Alias.FilialsModulesManagement)]
    public IActionResult DeleteUsersRights([FromBody] AddRightsRequestModel request)
    {
        Validate(request);

        ValidateUsers(request);

        // A delete returns an empty 200 once the target users pass the same scope checks as an
        // add.
        _moduleAccessService
            .DeleteUsersAccess(
                request.Module,
                request.Ids);

        return Ok();
    }

    [HttpDelete]
    [Route("roles")]
    [RequiresPermission(Alias.FilialsModulesManagement)]
    public IActionResult DeleteRolesRights([FromBody] AddRightsRequestModel request)
    {
        Validate(request);

        ValidateRoles(request);

        _moduleAccessService
            .DeleteRolesAccess(
                request.Module,
                request.Ids);

        return Ok();
    }

    /// <summary>
    /// These checks cover the body and the caller's own customer. The customers of the target users
    /// or roles are checked separately afterwards.
    /// </summary>
    private void Validate(AddRightsRequestModel request)
    {
        if (request == null)
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, (int)ErrorCode.Validation, "EmptyParameter");
        }

        if (request.Module == 0)
        {
            throw new ApiException(ApiStatusCode.Status400BadRequest, (int)ErrorCode.Validation, "EmptyParameter");
        }

        if (!_customerScopeAccessService.HasAccess(CurrentUser, CurrentUser.CustomerId))
        {
            throw new ApiException(ApiStatusCode.Status406NotAcceptable, (int)ErrorCode.AccessDenied, "NoRights");
        }
    }

    private void ValidateUsers(AddRightsRequestModel request)
    {
        // The ids are resolved to users, and only the customers of those users are checked.
        var customerIds = _userService
            .GetByIds(request.Ids, false)
            .Select(x => x.CustomerId)
            .ToList();

        // A single out-of-scope user rejects the whole request before the service is called, so
        // nothing is granted or removed.
        if (customerIds.Any(x => !_customerScopeAccessService.HasAccess(CurrentUser, x)))
        {
            throw new ApiException(ApiStatusCode.Status406NotAcceptable, (int)ErrorCode.AccessDenied, "NoRights");
        }
    }

    private void ValidateRoles(AddRightsRequestModel request)
    {
        // A null id list ends here with an ArgumentNullException, not an ApiException.
        ArgumentNullException.ThrowIfNull(request.Ids);
        var customerIds = _roleService
            .GetRoles(request.Ids)
            .Select(x => x.CustomerId)
            .ToList();

        // A role with no CustomerId fails this check, so such a role can never be granted or
        // revoked through these endpoints.
        if (customerIds.Any(x => x == null || !_customerScopeAccessService.HasAccess(CurrentUser, x.Value)))
        {
            throw new ApiException(ApiStatusCode.Status406NotAcceptable, (int)ErrorCode.AccessDenied, "NoRights");
        }
    }
}
