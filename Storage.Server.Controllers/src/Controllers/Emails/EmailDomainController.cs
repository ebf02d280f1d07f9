/*
 * Exposes authorized endpoints for managing custom email domains attached to email servers:
 * listing the domains a server currently has, reading a server's link record, checking or linking
 * a domain, adding it, and reading or deleting a stored domain. Almost every action loads the
 * server or domain record first and then checks that the caller is an admin of the customer that
 * owns it (and of the requested customer, where one is passed). Only after those checks does it
 * call the domains service or the server integration service. Failed checks return status 406, and
 * missing records return 400 or an empty result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Filters;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;

namespace Storage.Server.Controllers.Controllers.Emails;

/// <summary>
/// Every action requires an authenticated user, and most actions also require the
/// "filials.mail_servers.management" permission.
/// </summary>
[Authorize]
[Route("api/v1/[controller]")]
public class EmailDomainController : BaseController
{
    private readonly IEmailDomainsService _emailDomainsService;
    private readonly IEmailServerRepository _emailServerRepository;
    private readonly ICustomersService _customersService;
    private readonly IEmailServerIntegrationService _emailServerIntegrationService;
    private readonly ICustomerScopeAccessService _customerScopeAccessService;
    private readonly IUserRepository _userRepository;

    public EmailDomainController(
        IEmailDomainsService emailDomainsService,
        IEmailServerRepository emailServerRepository,
        ICustomersService customersService,
        IEmailServerIntegrationService emailServerIntegrationService,
        ICustomerScopeAccessService customerScopeAccessService,
        IUserRepository userRepository)
    {
        _emailDomainsService = emailDomainsService;
        _emailServerRepository = emailServerRepository;
        _customersService = customersService;
        _emailServerIntegrationService = emailServerIntegrationService;
        _customerScopeAccessService = customerScopeAccessService;
        _userRepository = userRepository;
    }

    [HttpGet]
    [Route("list")]
    [RequiresPermission("profile.mail.management", "users.mail.management", "filials.mail_servers.management", "users.create", RequireAll = false)]
    public IActionResult Get([FromQuery] int serverId, int customerId)
    {
        var result = new CustomDomainListModel();
        var emailServer = _emailServerRepository.Get(serverId);
        if (emailServer == null)
            return Ok(result);

        // This runs outside the try block, so its NoRights ApiException reaches the client as 406
        // and is not rewrapped as a 500.
        EnsureDomainListAccess(customerId, emailServer.CustomerId);
        result.Domains = new List<CustomDomainModel>();
        // Any failure from the integration service is wrapped into an InternalServerError
        // ApiException.
        try
        {
            var domains = _emailServerIntegrationService.GetAllDomains(100, 0, String.Empty, serverId, customerId).Select(x => new CustomDomainModel { Domain = x });
            result.Domains.AddRange(domains);
        }
        catch (Exception ex)
        {
            throw new ApiException(ApiStatusCode.InternalServerError, ex);
        }

        return Ok(result);
    }

    /// <summary>
    /// Access requires scope over both the customer named in the request and the customer that owns
    /// the server; failing either one throws with code 51006.
    /// </summary>
    private void EnsureDomainListAccess(int customerId, int serverCustomerId)
    {
        // The check uses the user that CurrentUserHelper resolves from the repository, not the raw
        // CurrentUser.
        var actualUser = CurrentUserHelper.GetActualCurrentUser(CurrentUser, _userRepository);
        if (!_customerScopeAccessService.HasAccess(actualUser, customerId) ||
            !_customerScopeAccessService.HasAccess(actualUser, serverCustomerId))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
        }
    }

    [HttpGet]
    [Route("linkinfo")]
    [RequiresPermission("filials.mail_servers.management")]
    public IActionResult Get([FromQuery] int serverId)
    {
        var emailServer = _emailServerRepository.Get(serverId);
        if (emailServer == null)
        {
            return BadRequest();
        }

        // Only admins of the customer that owns the server may read its link record.
        if (!_customersService.IsAdmin(CurrentUser.Roles, emailServer.CustomerId))
        {
            return StatusCode(406);
        }

        var result = _emailDomainsService.LinkRecordInfo(serverId);
        return Ok(new LinkDomainInfo { LinkRecord = result });
    }

    [HttpGet]
    [Route("link")]
    [RequiresPermission("filials.mail_servers.management")]
    public IActionResult Get([FromQuery] string domain, int customerId, int serverId, bool isCheck = false)
    {
        var linkServer = _emailServerRepository.Get(serverId);
        // The conditions short-circuit in order, so a missing server is caught before
        // linkServer.CustomerId is read.
        if (!_customersService.IsAdmin(CurrentUser.Roles, customerId) ||
            linkServer == null ||
            !_customersService.IsAdmin(CurrentUser.Roles, linkServer.CustomerId))
        {
            return StatusCode(406);
        }

        // isCheck is passed through unchanged, and the service's message is returned as LinkRecord
        // next to the status.
        var checkResult = _emailDomainsService.LinkDomain(domain, isCheck, serverId, out var msg);
        return Ok(new LinkDomainInfo { LinkRecord = msg, Status = checkResult });
    }

    [HttpPost]
    [Route("")]
    [RequiresPermission("filials.mail_servers.management")]
    public IActionResult Add(
        [FromBody] CustomDomainRecords info
    )
    {
        ArgumentNullException.ThrowIfNull(info, nameof(info));

        var addServer = _emailServerRepository.Get(info.ServerId);
        if (!_customersService.IsAdmin(CurrentUser.Roles, info.CustomerId) ||
            addServer == null ||
            !_customersService.IsAdmin(CurrentUser.Roles, addServer.CustomerId))
        {
            return StatusCode(406);
        }

        // The domain is always checked before it is stored, and the check's message is discarded;
        // anything other than Success stops the add with 400.
        var checkResult = _emailDomainsService.LinkDomain(info.Domain, true, info.ServerId, out var _);
        if (checkResult != CheckDomainStatus.Success)
        {
            return BadRequest();
        }

        // The request body is echoed back with only Id filled in from the newly stored domain.
        info.Id = _emailDomainsService.AddDomain(info.Domain, info.CustomerId, info.ServerId).Id;
        return Ok(info);
    }

    [HttpGet]
    [Route("")]
    [RequiresPermission("filials.mail_servers.management")]
    public IActionResult Get([FromQuery] long id)
    {
        var emailDomain = _emailDomainsService.GetEmailDomain(id, true);
        if (emailDomain == null)
        {
            return BadRequest($"Domain with id {id} not found");
        }

        if (!_customersService.IsAdmin(CurrentUser.Roles, emailDomain.CustomerId))
        {
            return StatusCode(406);
        }

        // The stored JSON records are copied field by field into API records, so the returned
        // shape doesn't depend on the persistence entity.
        var result = new CustomDomainRecords
        {
            Domain = emailDomain.Domain,
            ServerId = emailDomain.ServerId,
            CustomerId = emailDomain.CustomerId,
            Id = emailDomain.Id,
            Records = emailDomain.JsonObject.Records.Select(x => new DomainRecord
            {
                Name = x.Name,
                IsSussess = x.IsSuccess,
                Priority = x.Priority,
                Record = x.Record,
                Type = x.Type,
                Value = x.Value
            }).ToList()
        };
        return Ok(result);
    }

    [HttpDelete]
    [Route("")]
    [RequiresPermission("filials.mail_servers.management")]
    public IActionResult Delete([FromQuery] long id)
    {
        var emailDomain = _emailDomainsService.GetEmailDomain(id, false);
        if (emailDomain == null)
        {
            return BadRequest($"Domain with id {id} not found");
        }

        // The same ownership check as the read action runs before anything is deleted, so a 406
        // leaves the domain in place.
        if (!_customersService.IsAdmin(CurrentUser.Roles, emailDomain.CustomerId))
        {
            return StatusCode(406);
        }

        _emailDomainsService.DeleteEmailDomain(id);

        return Ok();
    }
}
