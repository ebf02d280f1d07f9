/*
 * Returns the tenant quota records for a customer. An explicit userId must be among the customers
 * available to the caller, or an ApiException with ErrorAccess is thrown. Without a userId, the
 * caller's own customer is used.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Exceptions;
using Storage.Server.Common.Consts;
using Storage.Server.Contracts.Payments.Repositories;
using Storage.Server.Contracts.Payments.Repositories.Entities;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.Customers;

namespace Storage.Server.Controllers.Controllers.Payments;


[ApiController]
[Route("api/[controller]")]
public class TenantsTariffController(
	ITenantQuotaRepository service,
	ICustomersService customersService) : BaseController
{
	private readonly ITenantQuotaRepository _service = service;
	private readonly ICustomersService _customersService = customersService;

	[Authorize]
	[HttpGet("getByUserId")]
	public IActionResult Get(int? userId = null)
	{
		if (userId != null)
		{
			if (!_customersService.GetAvailableCustomers(CurrentUser).Contains(userId.Value))
			{
				throw new ApiException(ApiStatusCode.ErrorAccess);
			}
		}
		else
		{
			userId = CurrentUser.CustomerId;
		}

		var result = _service.GetTariffByTenantId(userId.Value);
		
		// Only a null result gives 404. An empty set of records still returns 200.
		if(result == null)
		{
			return NotFound();
		}

		return Ok(result);
	}
}
