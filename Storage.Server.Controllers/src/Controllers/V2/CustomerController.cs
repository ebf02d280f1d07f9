/*
 * Serves the api/v2/customer endpoints for listing, reading, creating, updating and deleting
 * customers, checking and performing anonymous registration, saving settings, running and
 * inspecting LDAP user syncs, and reading or setting disk quotas. Most actions pass the request
 * and the current user straight to a service and return its result. The short-info list, the LDAP
 * sync results and both quota actions also apply customer scope here, through the scope access
 * service. Those actions run EnsureCustomerAccess before any lookup, so a caller outside the
 * customer's scope is refused before the customer is read or changed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.Common;
using Storage.Server.Controllers.Models.Customer;
using Storage.Server.Controllers.Models.V2.Common;
using Storage.Server.Controllers.Models.V2.Customers;
using Storage.Server.Controllers.PermissionResolvers;
using Storage.Server.Controllers.Services;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Import;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Common;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Settings;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.UserQuotas.Entities;

namespace Storage.Server.Controllers.Controllers.V2;

public sealed class ConfirmChangeRequest
{
    public string Type { get; set; }
    public string HashKey { get; set; }
    public bool Approve { get; set; }
}

[Authorize]
[Route("api/v2/[controller]")]
public class CustomerController : BaseControllerV2
{
    private readonly ILocalCustomerService _localCustomerService;

    private readonly ICustomersService _customerService;
    
    private readonly IRegistrationService _registrationService;
    private readonly ICustomerSettingsService _customerSettingsService;
    private readonly IUserQuotaService _userQuotaService;
    private readonly ICustomerRepository _customerRepository;
    private readonly IUserRepository _userRepository;
    /// <summary>
    /// Decides whether a user may see every customer or only a set of customer IDs; used by
    /// GetShortInfoList and EnsureCustomerAccess.
    /// </summary>
    private readonly ICustomerScopeAccessService _customerScopeAccessService;
    /// <summary>
    /// Holds per-task LDAP sync result rows, which GetLdapSyncResults reads as pages and as counts.
    /// </summary>
    private readonly ILdapSyncResultRepository _ldapSyncResultRepository;

    public CustomerController(
        ILocalCustomerService localCustomerService,
        ICustomersService customerService,
        IRegistrationService registrationService,
        ICustomerSettingsService customerSettingsService,
        IUserQuotaService userQuotaService,
        ICustomerRepository customerRepository,
        IUserRepository userRepository,
        ICustomerScopeAccessService customerScopeAccessService,
        ILdapSyncResultRepository ldapSyncResultRepository)
    {
        _ldapSyncResultRepository = ldapSyncResultRepository;
        _localCustomerService = localCustomerService;
        _customerService = customerService;
        _registrationService = registrationService;
        _customerSettingsService = customerSettingsService;
        _userQuotaService = userQuotaService;
        _customerRepository = customerRepository;
        _userRepository = userRepository;
        _customerScopeAccessService = customerScopeAccessService;
    }

    /// <summary>
    /// Получить список клиентов.
    /// </summary>
    [Route("list")]
    [HttpPost]
    public IActionResult GetList([FromBody] GetCustomersRequest request)
    {
        // A missing or unparseable body is rejected with BadRequest code 51012 before the service
        // is called.
        if (request == null)
        {
            throw new ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, 51012, "EmptyParameter");
        }

        var customers = _localCustomerService.GetList(request, CurrentUser);

        return Ok(customers);
    }
    
    [HttpGet]
    [Route("shortinfo")]
    public IActionResult GetShortInfoList([FromQuery] string query = null)
    {
        // A null, empty or whitespace-only query means no search, while any other query is
        // trimmed, so "  abc " becomes "abc".
        var normalizedQuery = string.IsNullOrWhiteSpace(query) ? null : query.Trim();

        // A null list stands for global access with no ID restriction; otherwise the list holds
        // the only customer IDs the user may see.
        var accessibleIds = _customerScopeAccessService.HasGlobalAccess(CurrentUser)
            ? null
            : _customerScopeAccessService.GetAccessibleCustomerIds(CurrentUser);

        IEnumerable<Customer> customers;
        if (normalizedQuery == null)
        {
            // A hash set makes each Contains check constant-time during the in-memory filter, and
            // it stays null when access is unrestricted.
            var accessibleIdSet = accessibleIds?.ToHashSet();
            // With no query, all customers are loaded and filtered in memory to those that are
            // Active and inside the user's scope.
            customers = _customerService.GetAll()
                .Where(x => x.Status == CustomerStatus.Active && (accessibleIdSet == null || accessibleIdSet.Contains(x.Id)));
        }
        else
        {
            // With a query, the search runs in the repository, which receives the same
            // null-or-list scope.
            customers = _customerRepository.SearchActive(normalizedQuery, accessibleIds);
        }

        // Both branches end here: the customers are sorted by Title and reduced to Id and Name, so
        // titles "Beta" and "Alpha" come back as Alpha, then Beta.
        var result = customers
            .OrderBy(x => x.Title)
            .Select(x => new ShortInfoModel
        {
            Id = x.Id,
            Name = x.Title
        })
            .ToList();
        return Ok(result);
    }

    [HttpGet]
    [Route("createEmails")]
    [RequiresPermission("users.mail.management")]
    public IActionResult CreateEmails([FromQuery] int? id = null)
    {
        // The id is optional, and a null id is passed to the service as is.
        var customer = _localCustomerService.CreateEmails(CurrentUser, id);

        return Ok(customer);
    }

    /// <returns>Клиента по его id</returns>
    [HttpGet]
    [RequiresPermission("filials.read")]
    public IActionResult GetInfo([FromQuery] int id, bool extended = false)
    {
        // The extended flag defaults to false and is passed through unchanged.
        var customer = _localCustomerService.GetInfo(CurrentUser, id, extended);

        return Ok(customer);
    }

    /// <summary>
    /// Удаление клиента с проверткой прав и пр.
    /// </summary>
    [HttpDelete]
    [RequiresPermission("filials.delete")]
    public IActionResult Delete([FromQuery] int id)
    {
        _localCustomerService.Delete(id, CurrentUser);

        return Ok();
    }

    /// <summary>
    /// Обновление клиента с проверкой прав и пр.
    /// </summary>
    [HttpPut]
    [RequiresPermission("filials.update")]
    public IActionResult Update([FromBody] CustomerInfoModel customer)
    {
        _localCustomerService.Update(customer, CurrentUser);

        return Ok();
    }

    /// <summary>
    /// Добавление клиента с проверкой прав и пр.
    /// </summary>
    [HttpPost]
    [Route("")]
    [RequiresPermission("filials.create")]
    public IActionResult Add([FromBody] CustomerInfoModel customer)
    {
        var addedCustomer = _localCustomerService.Add(customer, CurrentUser);

        return Ok(addedCustomer);
    }

    /// <summary>
    /// Регистрация компании.
    /// </summary>
    [AllowAnonymous]
    [HttpPost]
    [Route("Register")]
    public IActionResult Register([FromBody] CustomerInfoModel customer)
    {
        var addedCustomer = _registrationService.Register(customer, Request.GetApiContext());

        return Ok(addedCustomer);
    }

    /// <summary>
    /// Проверка возможности регистрации с такого ip.
    /// </summary>
    [AllowAnonymous]
    [HttpPut]
    [Route("CanRegister")]
    public IActionResult CanRegister()
    {
        var apiContext = Request.GetApiContext();

        var isCanRegisterFromIp = _registrationService.CanRegister(apiContext);

        var canRegisterResult = new CanRegisterResponse
        {
            IsWhiteIp = isCanRegisterFromIp,
            Ip = apiContext.Ip
        };

        return Ok(canRegisterResult);
    }

    /// <summary>
    /// Проверка возможности добавления пользователя из лендинга.
    /// </summary>
    [AllowAnonymous]
    [HttpGet]
    [Route("IsCanAddUser")]
    public IActionResult CanRegister([FromQuery] int customerId)
    {
        var canRegisterResult = new CanRegisterUserResponse
        {
            IsCanAddUser = _registrationService.IsCanAddUser(customerId)
        };

        return Ok(canRegisterResult);
    }

    /// <summary>
    /// Сохранение настроек для курируемого клиента.
    /// </summary>
    [HttpPost]
    [Route("settings")]
    [RequiresResolvedPermission(typeof(CustomerSettingsPermissionResolver))]
    public IActionResult SetSettings([FromBody] SetCustomerSettingsModel settings)
    {
        // The acting user is resolved through the user repository and passed to the service
        // together with the API context.
        var user = CurrentUserHelper.GetActualCurrentUser(CurrentUser, _userRepository);
        var result = _localCustomerService.SetSettings(settings, user, GetApiContext());

        return Ok(result);
    }

    /// <summary>
    /// Although it shares the name SetSettings, this action only reads data: it reports, for each
    /// customer ID given, whether SMTP notification settings exist.
    /// </summary>
    [HttpPost]
    [Route("hasemailsettings")]
    [RequiresPermission("filials.mailing.management")]
    public IActionResult SetSettings([FromBody] int[] customers)
    {
        // A null body throws, while an empty array yields an empty list.
        ArgumentNullException.ThrowIfNull(customers, nameof(customers));

        var result = new List<KeyValuePair<int, bool>>();

        // Input order is kept and duplicates are not merged, so [5, 5] gives two entries for
        // customer 5.
        foreach (var customerId in customers)
        {
            var pair = new KeyValuePair<int, bool>(customerId, _customerSettingsService.HasSettingsSmtpNotifying(customerId));

            result.Add(pair);
        }

        // Each pair becomes an id-and-name model whose name slot holds the bool flag, and the list
        // is wrapped in the base response.
        var model = new BaseResponseModel<List<BaseIdAndNameModel<int, bool>>>(result
            .Select(x => new BaseIdAndNameModel<int, bool>(x.Key, x.Value)).ToList());

        return Ok(model);
    }

    /// <summary>
    /// Запуск ручной синхронизации пользователей клиента из LDAP.
    /// </summary>
    [HttpGet]
    [Route("startldapSync")]
    [RequiresPermission("filials.ldap.management")]
    public IActionResult StartLdapSync([FromQuery] int customerId)
    {
        // The returned task ID is the value that ldapSync/results expects as taskId.
        var taskId = _localCustomerService.StartLdapSync(customerId, CurrentUser);
        return Ok(new TaskIdResponse { TaskId = taskId });
    }

    [HttpGet]
    [Route("ldapSync/history")]
    [RequiresPermission("filials.ldap.management")]
    public IActionResult GetLdapSyncHistory([FromQuery] int customerId, [FromQuery] int limit = 20)
    {
        // The limit defaults to 20 and is passed to the service without clamping.
        var history = _localCustomerService.GetLdapSyncHistory(customerId, CurrentUser, limit);
        return Ok(history);
    }

    [HttpGet]
    [Route("ldapSync/results")]
    [RequiresPermission("filials.ldap.management")]
    public IActionResult GetLdapSyncResults([FromQuery] int customerId,
        [FromQuery] long taskId,
        [FromQuery] string kind = "changes",
        [FromQuery] string search = null,
        [FromQuery] int offset = 0,
        [FromQuery] int count = 50)
    {
        // The repository is queried by customerId directly, so the scope check must happen here
        // first.
        EnsureCustomerAccess(customerId);
        // Only "errors", in any letter case, selects error rows; any other value, including null
        // or a misspelling, selects change rows.
        var resultKind = string.Equals(kind, "errors", StringComparison.OrdinalIgnoreCase)
            ? Storage.Server.Contracts.UserTasks.LdapSyncResultKind.Error
            : Storage.Server.Contracts.UserTasks.LdapSyncResultKind.Change;

        // Only the page is filtered by kind, search, offset and count.
        var page = _ldapSyncResultRepository.Get(customerId, taskId, resultKind, search, offset, count);
        // The counts cover the whole task, whatever kind or search was requested.
        var counts = _ldapSyncResultRepository.Count(customerId, taskId);

        return Ok(Storage.Server.Controllers.Models.Customer.LdapSyncResultsModel.From(page, counts));
    }

    [HttpGet]
    [Route("quota")]
    public IActionResult GetQuota([FromQuery] int id)
    {
        // The scope check runs before the lookup, so a caller outside the scope never reaches the
        // existence check.
        EnsureCustomerAccess(id);

        var customer = _customerService.GetById(id);
        // A missing customer and a customer that is not Active both produce the same BadRequest
        // code 51015.
        if (customer == null || customer.Status != CustomerStatus.Active)
        {
            throw new ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, 51015, "CustomerIsNotExists");
        }

        var quota = _userQuotaService.GetCustomerQuota(customer, true);

        return Ok(quota);
    }

    [HttpPost]
    [Route("quota")]
    [RequiresPermission("filials.disk.management")]
    public IActionResult SetQuota([FromBody] Storage.Server.Services.UserQuotas.Entities.CustomerQuotaInfo request)
    {
        // A null body throws before the scope check, which reads request.CustomerId.
        ArgumentNullException.ThrowIfNull(request, nameof(request));
        EnsureCustomerAccess(request.CustomerId);

        // The customer is looked up again after the scope check, and only an Active customer has
        // its quota set.
        var customer = _customerService.GetById(request.CustomerId);
        if (customer == null || customer.Status != CustomerStatus.Active)
        {
            throw new ApiException(Storage.Server.Common.Consts.ApiStatusCode.BadRequest, 51015, "CustomerIsNotExists");
        }

        // QuotaSize is passed through without range checks here.
        _userQuotaService.SetCustomerQuota(customer, request.QuotaSize);
        return Ok();
    }

    /// <summary>
    /// Shared guard for the results and quota actions that throws AccessDenied code 51006 when the
    /// current user has no scope access to the customer.
    /// </summary>
    private void EnsureCustomerAccess(int customerId)
    {
        if (!_customerScopeAccessService.HasAccess(CurrentUser, customerId))
        {
            throw new ApiException(Storage.Server.Common.Consts.ApiStatusCode.AccessDenied, 51006, "NoRights");
        }
    }

    /// <summary>
    /// Получить плоский список клиентов для дерева (может использоваться как полного списка, так и в панели администратора).
    /// </summary>
    [HttpGet]
    [Route("tree")]
    [RequiresPermission("filials.read")]
    public IActionResult GetTree([FromQuery] string query)
    {
        // The query is passed through unchanged, even when it is null or empty.
        var result = _customerService.TreeList(CurrentUser, query);

        // Only Items is filled, and the other paging fields keep their defaults.
        var baseResponseModel = new BasePagedResponse<CustomerModel>
        {
            Items = result.ToList()
        };

        return Ok(baseResponseModel);
    }
}
