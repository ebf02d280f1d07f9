/*
 * Manages user quotas over REST: read, create, update, delete, a paged filtered list, and applying
 * a quota to a role. Each action needs a permission code from its attribute, and every action
 * except the list also passes HasQuotaAccess on the quota's customer id, where a null customer
 * means global scope and needs global access. Quotas are mapped between UserQuota entities and
 * UserQuotaModel. The file group ids and policy ids on returned models are filled afterwards from
 * their repositories, with policy assignments looked up by quota id. Add and Update share
 * validation: a non-empty name of at most 64 characters and a non-zero size. They also narrow the
 * file group ids to those the file groups service allows for the customer.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Controllers.Models.V2;
using Storage.Server.Dal.FileUploadPolicies;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.V2.UserQuotas;
using Storage.Server.Dal;
using Storage.Server.Dal.UserQuotas.Entities;
using Storage.Server.Services.Common;
using Storage.Server.Services.UserQuotas;
using Storage.Server.Services.Customers;
using Storage.Server.Services.FileGroups;
using Storage.Server.Services.UserQuotas.Entities;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Role = Storage.Server.Contracts.Models.Role;

namespace Storage.Server.Controllers.Controllers.V2;

[Authorize]
[Route("api/v2/[controller]")]
public class UserQuotasController : BaseControllerV2
{
    private readonly IUserQuotaService _userQuotaService;
    private readonly ICustomerScopeAccessService _customerScopeAccessService;
    private readonly IRoleService _roleService;
    private readonly IFileGroupsService _fileGroupsService;
    private readonly IQuotaFileGroupsRepository _quotaFileGroupsRepository;
    /// <summary>
    /// GetAssignments returns a lookup keyed by quota id; a quota with no policies is missing from
    /// it, hence the GetValueOrDefault fallbacks below.
    /// </summary>
    private readonly Dal.FileUploadPolicies.IFileUploadPolicyRepository _policyRepository;
    private readonly IUserQuotasRepository _userQuotasRepository;

    public UserQuotasController(IUserQuotaService userQuotaService, ICustomerScopeAccessService customerScopeAccessService, IRoleService roleService, IFileGroupsService fileGroupsService, IQuotaFileGroupsRepository quotaFileGroupsRepository, Dal.FileUploadPolicies.IFileUploadPolicyRepository policyRepository, IUserQuotasRepository userQuotasRepository)
    {
        _userQuotaService = userQuotaService;
        _customerScopeAccessService = customerScopeAccessService;
        _roleService = roleService;
        _fileGroupsService = fileGroupsService;
        _quotaFileGroupsRepository = quotaFileGroupsRepository;
        _policyRepository = policyRepository;
        _userQuotasRepository = userQuotasRepository;
    }

    [HttpGet]
    [RequiresPermission("users.quota.read")]
    public IActionResult Get([FromQuery] long id)
    {
        var quota = _userQuotaService.Get(id, CurrentUser.Culture);
        if (quota == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, ErrorCode.ObjectNotFound, "ObjectNotFound");
        }

        // Existence is checked before access, so an unknown id yields NotFound before any customer
        // check runs.
        if (!HasQuotaAccess(quota.CustomerId))
        {
            throw new ApiException(ApiStatusCode.AccessDenied, ErrorCode.NoRights, "NoRights");
        }

        var model = MapToModel(quota, CurrentUser?.Culture);
        model.FileGroupIds = _quotaFileGroupsRepository.GetFileGroupIds(quota.Id).ToArray();
        // A quota with no policy assignments gets an empty array instead of null.
        model.PolicyIds = _policyRepository.GetAssignments(new List<long> { quota.Id })
            .GetValueOrDefault(quota.Id, Array.Empty<long>());
        return Ok(model);
    }

    [HttpDelete]
    [RequiresPermission("users.quota.management")]
    public IActionResult Delete([FromQuery] long id)
    {
        // No culture is passed because only CustomerId is used before the delete.
        var quota = _userQuotaService.Get(id, null);
        if (quota == null)
        {
            throw new ApiException(ApiStatusCode.NotFound, ErrorCode.ObjectNotFound, "ObjectNotFound");
        }

        if (!HasQuotaAccess(quota.CustomerId))
        {
            throw new ApiException(ApiStatusCode.AccessDenied, ErrorCode.NoRights, "NoRights");
        }

        _userQuotaService.Delete(id);

        return Ok();
    }

    [HttpPost]
    [RequiresPermission("users.quota.management")]
    public IActionResult Add([FromBody] UserQuotaModel quota)
    {
        if (quota == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.EmptyParameter, "EmptyParameter");
        }

        // Access is checked against the CustomerId sent by the client, before the name and size
        // are validated.
        if (!HasQuotaAccess(quota.CustomerId))
        {
            throw new ApiException(ApiStatusCode.AccessDenied, ErrorCode.NoRights, "NoRights");
        }

        if (string.IsNullOrEmpty(quota.Name))
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.EmptyQuotaName, "EmptyQuotaName");
        }

        if (quota.Name.Length > 64)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.LongQuotaName, "LongQuotaName");
        }

        if (quota.Size == 0)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.ZeroQuotaSize, "ZeroQuotaSize");
        }

        // A null FileGroupIds is passed to the filter as null.
        var fileGroupIds = _fileGroupsService.FilterAllowedGroupIds(quota.FileGroupIds?.ToList(), quota.CustomerId);
        var entity = _userQuotaService.Add(MapFromModel(quota), quota.PolicyIds, fileGroupIds);
        var result = MapToModel(entity, CurrentUser?.Culture, fileGroupIds);
        result.PolicyIds = _policyRepository.GetAssignments(new List<long> { entity.Id })
            .GetValueOrDefault(entity.Id, Array.Empty<long>());

        return Ok(result);
    }

    [HttpPut]
    [RequiresPermission("users.quota.management")]
    public IActionResult Update([FromBody] UserQuotaModel quota)
    {
        // Unlike the other checks, a null body or unknown id here returns a plain BadRequest with
        // text instead of an ApiException.
        if (quota == null)
        {
            return BadRequest("quota can not be null");
        }

        var storedQuota = _userQuotasRepository.GetById(quota.Id);
        if (storedQuota == null)
        {
            return BadRequest("Quota not found");
        }

        // Access is judged on the stored quota's customer, not on the CustomerId in the request.
        if (!HasQuotaAccess(storedQuota.CustomerId))
        {
            throw new ApiException(ApiStatusCode.AccessDenied, ErrorCode.NoRights, "NoRights");
        }

        if (string.IsNullOrEmpty(quota.Name))
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.EmptyQuotaName, "EmptyQuotaName");
        }

        if (quota.Name.Length > 64)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.LongQuotaName, "LongQuotaName");
        }

        if (quota.Size == 0)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.ZeroQuotaSize, "ZeroQuotaSize");
        }

        // When the client did not specify StorageId, the stored value is kept, so an omitted field
        // does not reset it.
        if (!quota.StorageIdSpecified)
        {
            quota.StorageId = storedQuota.StorageId;
        }

        // A null FileGroupIds passes null to Update, and the response then reads the current
        // relations back from the repository. A non-null list, even an empty one, is filtered for
        // the stored customer.
        var fileGroupIds = quota.FileGroupIds == null
            ? null
            : _fileGroupsService.FilterAllowedGroupIds(quota.FileGroupIds.ToList(), storedQuota.CustomerId);
        // Forcing the stored CustomerId means an update cannot move a quota to another customer.
        quota.CustomerId = storedQuota.CustomerId;
        var entity = _userQuotaService.Update(MapFromModel(quota), quota.PolicyIds, fileGroupIds);
        var resolvedFileGroupIds = fileGroupIds ?? _quotaFileGroupsRepository.GetFileGroupIds(entity.Id);
        var result = MapToModel(entity, CurrentUser?.Culture, resolvedFileGroupIds);
        result.PolicyIds = _policyRepository.GetAssignments(new List<long> { entity.Id })
            .GetValueOrDefault(entity.Id, Array.Empty<long>());

        return Ok(result);
    }

    [HttpPost]
    [Route("list")]
    [RequiresPermission("users.quota.read")]
    public IActionResult GetList([FromBody] GetUserQuotasRequestModel request)
    {
        if (request == null)
        {
            return BadRequest();
        }

        var customerIds = _customerScopeAccessService.GetAccessibleCustomerIds(CurrentUser);
        // With a non-empty accessible list, each customer condition is intersected with it;
        // otherwise the condition values are used as given. Because customerIds is reassigned,
        // several customer conditions narrow in turn. E.g. accessible [1,2,3] with condition [2,5]
        // gives [2], and a later condition [2,3] keeps [2]. A condition with null NumValues turns
        // the list empty. With conditions but no customer condition, the accessible list passes
        // through unchanged.
        if (request.FilterConditions.FastAny())
        {
            // ReSharper disable once ForCanBeConvertedToForeach
            for (var i = 0; i < request.FilterConditions.Count; i++)
            {
                var condition = request.FilterConditions[i];
                if (condition.Type == FilterType.Customer)
                {
                    var filteredCustomerIds = condition.NumValues?.Select(x => (int)x).ToList() ??
                                              new List<int>(0);
                    customerIds = customerIds.FastAny()
                        ? filteredCustomerIds.Where(x => customerIds.Contains(x)).ToList()
                        : filteredCustomerIds;
                }
            }
        }
        else
        {
            // Without conditions, a null or empty accessible list becomes an empty list.
            customerIds = customerIds.FastAny() ? customerIds : new List<int>(0);
        }

        var totalCount = _userQuotaService.GetCountAsync(customerIds, request.Query)
            .Result;

        var result = new GetUserQuotasResponseModel
        {
            TotalCount = totalCount,
            Items = new List<UserQuotaModel>()
        };

        // A zero count returns an empty page without running the page query.
        if (result.TotalCount == 0)
        {
            return Ok(result);
        }

        var quotas = _userQuotaService.GetQuotaFilterAsync(customerIds, request.Count, request.Offset, request.Query,
                request.LoadUseCount, request.SortBy, request.SortDirection, CurrentUser.Culture)
            .Result
            .Select(x => MapToModel(x, CurrentUser?.Culture))
            .ToList();

        if (quotas.FastAny())
        {
            // Policy assignments and file group relations are each fetched in one call for the
            // whole page instead of once per quota.
            var quotaIds = quotas.Select(x => x.Id).ToList();
            var assignments = _policyRepository.GetAssignments(quotaIds);
            foreach (var q in quotas)
            {
                q.PolicyIds = assignments.GetValueOrDefault(q.Id, Array.Empty<long>());
            }

            var relations = _quotaFileGroupsRepository.GetRelationsByQuotaIds(quotaIds);
            if (relations.FastAny())
            {
                // Groups relation rows by quota and drops repeated file groups; e.g. rows (1,10),
                // (1,10), (2,11) give {1: [10], 2: [11]}, and a quota with no rows gets an empty
                // array.
                var relationsByQuota = relations
                    .GroupBy(x => x.QuotaId)
                    .ToDictionary(x => x.Key, x => x.Select(r => r.FileGroupId).Distinct().ToArray());
                foreach (var q in quotas)
                {
                    q.FileGroupIds = relationsByQuota.TryGetValue(q.Id, out var ids) ? ids : Array.Empty<long>();
                }
            }
            else
            {
                // Either branch leaves every quota in the page with a non-null FileGroupIds array.
                foreach (var q in quotas)
                {
                    q.FileGroupIds = Array.Empty<long>();
                }
            }
        }

        result.Items.AddRange(quotas);

        return Ok(result);
    }

    [HttpPost]
    [Route("setbyrole")]
    [RequiresPermission("users.quota.management")]
    public IActionResult SetByRole([FromBody] SetQuotaByRoleRequest request)
    {
        // A null body raises ArgumentNullException here, unlike the ApiException used elsewhere.
        ArgumentNullException.ThrowIfNull(request);

        var quotaEntry = _userQuotaService.Get(request.QuotaId, null);
        if (quotaEntry == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.NotFoundQuota, "NotFoundQuota");
        }

        var roleEntry = _roleService.GetRole(request.RoleId);
        if (roleEntry == null)
        {
            throw new ApiException(ApiStatusCode.BadRequest, ErrorCode.RoleNotFound, "RoleNotFound");
        }

        // Quota and role must belong to the same customer, checked before the caller's access. Two
        // null customer ids count as equal and then need global access through
        // HasQuotaAccess(null).
        if (quotaEntry.CustomerId != roleEntry.CustomerId)
        {
            throw new ApiException(ApiStatusCode.AccessDenied, ErrorCode.NoRights, "NoRights");
        }

        if (!HasQuotaAccess(quotaEntry.CustomerId))
        {
            throw new ApiException(ApiStatusCode.AccessDenied, ErrorCode.NoRights, "NoRights");
        }

        _userQuotaService.SetQuotaByRole(roleEntry, quotaEntry, request.IsQuotaDown);

        return Ok();
    }

    /// <summary>
    /// A null customer id marks a global quota, which only a caller with global access may touch;
    /// otherwise access is checked for that customer.
    /// </summary>
    private bool HasQuotaAccess(int? customerId)
    {
        if (!customerId.HasValue)
        {
            return _customerScopeAccessService.HasGlobalAccess(CurrentUser);
        }

        return _customerScopeAccessService.HasAccess(CurrentUser, customerId.Value);
    }

    /// <summary>
    /// This overload fills UserCount from the container's Count; the UserQuota overload leaves it
    /// at its default. Both fall back to an empty FileGroupIds array when none are given.
    /// </summary>
    private static UserQuotaModel MapToModel(CounterContainer<UserQuota> quota, string culture, IEnumerable<long> fileGroupIds = null)
    {
        return new UserQuotaModel
        {
            Id = quota.Entity.Id,
            Name = quota.Entity.GetLocalizedName(culture),
            Size = quota.Entity.Size,
            UserCount = quota.Count,
            CustomerId = quota.Entity.CustomerId,
            StorageId = quota.Entity.StorageId,
            IsDefault = quota.Entity.IsDefault,
            FileGroupIds = fileGroupIds?.ToArray() ?? Array.Empty<long>()
        };
    }

    private static UserQuotaModel MapToModel(UserQuota quota, string culture, IEnumerable<long> fileGroupIds = null)
    {
        return new UserQuotaModel
        {
            Id = quota.Id,
            Name = quota.GetLocalizedName(culture),
            Size = quota.Size,
            CustomerId = quota.CustomerId,
            StorageId = quota.StorageId,
            IsDefault = quota.IsDefault,
            FileGroupIds = fileGroupIds?.ToArray() ?? Array.Empty<long>()
        };
    }

    /// <summary>
    /// UserCount and FileGroupIds are not carried into the entity, and a null IsDefault becomes
    /// false.
    /// </summary>
    private static UserQuota MapFromModel(UserQuotaModel model)
    {
        return new UserQuota
        {
            Id = model.Id,
            Name = model.Name,
            Size = model.Size,
            CustomerId = model.CustomerId,
            StorageId = model.StorageId,
            IsDefault = model.IsDefault.GetValueOrDefault()
        };
    }
}
