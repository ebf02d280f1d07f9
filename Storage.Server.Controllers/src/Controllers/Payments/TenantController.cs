/*
 * Looks up customer records, either by a user's email or by the alias in a profile URL. Both
 * routes answer 404 when nothing is found and also when the caller may not access the customer, so
 * the two cases look the same. An ArgumentException from the lookups becomes 400 carrying the
 * exception.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Payments.Entities;
using Storage.Server.Contracts.Payments.Repositories;
using Storage.Server.Contracts.Payments.Repositories.Entities;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Payments.Entities;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Customers;
using Swashbuckle.AspNetCore.Annotations;

namespace Storage.Server.Controllers.Controllers.Payments;

[Authorize]
[ApiController]
[Route("api/[controller]")]
public class TenantController(
	IUserRepository userRepository,
	ICustomerRepository customerRepository,
	ICustomersService customersService) : BaseController
{
	private readonly IUserRepository _userRepository = userRepository;
	private readonly ICustomerRepository _customerRepository = customerRepository;
	private readonly ICustomersService _customersService = customersService;

	private bool CanAccessCustomer(int customerId)
	{
		return CustomerAccessHelper.CanAccessCustomer(_customersService, CurrentUser, customerId);
	}

	[HttpGet("getByEmail")]
	public async Task<IActionResult> Get(string email)
	{
		try
		{
			// Resolves email to user, then user id to customer.
			var user = _userRepository.GetByEmail(email);
			if (user is null)
			{
				return NotFound();
			}

			var customer = _customerRepository.GetByUserId(user.Id);
			if (customer is null || !CanAccessCustomer(customer.Id))
			{
				return NotFound();
			}

			return Ok(customer);
		}
		catch (ArgumentException ex)
		{
			return BadRequest(ex);
		}
	}

	[HttpGet("getByProfile")]
	public IActionResult GetByProfile(string profileUrl)
	{
		try
		{
			if (string.IsNullOrEmpty(profileUrl))
			{
				return BadRequest("profileUrl can not be empty");
			}

			// The alias is taken from the URL by ProfileHelpers.GetAlias. An empty alias gives 400
			// with the URL in the message.
			string alias = ProfileHelpers.GetAlias(profileUrl);

			if (string.IsNullOrEmpty(alias))
			{
				return BadRequest("Alias not found " + profileUrl);
			}

			var customer = _customerRepository.GetByAlias(alias);
			if (customer is null || !CanAccessCustomer(customer.Id))
			{
				return NotFound();
			}

			return Ok(customer);
		}
		catch (ArgumentException ex)
		{
			return BadRequest(ex);
		}
	}
}
