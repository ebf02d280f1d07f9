/*
 * Authorized API for payments. Creation and calculation routes stamp the request with the caller's
 * customer id before passing it to IPaymentService. Order lookups load the order from
 * IPaymentOrderRepository and check the owning customer through CustomerAccessHelper before
 * refreshing it. Routes that take a customer id treat 0 as the caller's own customer. Support
 * requests are not handled here but published to the message bus.
 */
using Microsoft.Extensions.Logging;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Server.HttpSys;
using Newtonsoft.Json.Linq;
using Novell.Directory.Ldap;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Payments;
using Storage.Server.Contracts.Payments.Entities;
using Storage.Server.Contracts.Payments.Messages;
using Storage.Server.Contracts.Payments.Repositories;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Controllers.Payments.Entities;
using Storage.Server.Dal.Auth;
using Storage.Server.Services;
using Storage.Server.Services.Customers;
using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json;

namespace Storage.Server.Controllers.Controllers.Payments;

[Authorize]
[ApiController]
[Route("api/[controller]")]
public class PaymentController(
	ILogger<PaymentController> logger,
	IPaymentService paymentService,
	ISingleRmqBus singleRmqBus,
	ICustomersService customersService,
	IPaymentOrderRepository paymentOrderRepository) : BaseController
{
	private readonly ILogger<PaymentController> _logger = logger;
	private readonly IPaymentService _paymentService = paymentService;
	private readonly ISingleRmqBus _singleRmqBus = singleRmqBus;
	private readonly ICustomersService _customersService = customersService;
	private readonly IPaymentOrderRepository _paymentOrderRepository = paymentOrderRepository;

	/// <summary>
	/// Any UserId sent by the client is replaced with the caller's customer id before the payment
	/// is created.
	/// </summary>
	[HttpPost("create")]
	public async Task<IActionResult> Create(PaymentRequest payment)
	{
		ArgumentNullException.ThrowIfNull(payment, nameof(payment));
		SetCustomerId(payment);

		var result = await _paymentService.CreatePayment(payment).ConfigureAwait(false);

		return Ok(result);
	}

	/// <summary>
	/// Overwrites the id unconditionally, and sets it to null when there is no current user.
	/// </summary>
	private void SetCustomerId(PaymentRequest payment)
	{
		payment.UserId = CurrentUser?.CustomerId;
	}

	/// <summary>
	/// 0 means "the caller's own customer". With a current customer of 42, an input of 0 gives 42
	/// and an input of 7 gives 7. With no current user, 0 stays 0.
	/// </summary>
	private int ResolveCustomerId(int customerId)
	{
		if (customerId != 0)
		{
			return customerId;
		}

		return CurrentUser?.CustomerId ?? 0;
	}

	private bool CanAccessCustomer(int customerId)
	{
		return CustomerAccessHelper.CanAccessCustomer(_customersService, CurrentUser, customerId);
	}

    /// <summary>
    /// Applies the same customer stamping as Create before calling CreatePayment.
    /// </summary>
    [HttpPost("createCashless")]
    public IActionResult CreateCashless(CashlessPaymentRequest payment)
    {
		ArgumentNullException.ThrowIfNull(payment, nameof(payment));
		SetCustomerId(payment);

        var document = _paymentService.CreatePayment(payment);

        return Ok(document);
    }

	[HttpPost("calc")]
	public IActionResult Calc(PaymentRequest payment)
	{
		ArgumentNullException.ThrowIfNull(payment, nameof(payment));
		SetCustomerId(payment);

		var document = _paymentService.CalcPayment(payment);

		return Ok(document);
	}

	/// <summary>
	/// Only super admins may use this route. Unlike the other routes, it keeps a client-supplied
	/// UserId and falls back to the caller's own customer only when that id is null or 0.
	/// </summary>
	[HttpPost("hand")]
	public IActionResult Hand(PaymentRequest payment)
	{
		if (CurrentUser?.IsSuperAdmin() != true)
		{
			return StatusCode(StatusCodes.Status403Forbidden);
		}

		ArgumentNullException.ThrowIfNull(payment, nameof(payment));

		if (payment.UserId is null or 0)
		{
			SetCustomerId(payment);
		}

		var document = _paymentService.HandPayment(payment);

		return Ok(document);
	}

	/// <summary>
	/// Publishes an OfflineRequestMessage wrapping the request and echoes the request back with
	/// 200.
	/// </summary>
	[HttpPost("request")]
	public IActionResult SupportRequest(SupportRequest payment)
	{
		if (payment is null)
		{
			return BadRequest("request can not be empty");
		}

		_singleRmqBus.Publish<OfflineRequestMessage>(new OfflineRequestMessage
		{
			Request = payment
		});

		return Ok(payment);
	}

	/// <summary>
	/// A non-empty externalId takes precedence over id. If neither is given, order stays null and
	/// the response is 404.
	/// </summary>
	[HttpGet("")]
	public IActionResult Get(string? externalId = null, long? id = null)
	{
		PaymentOrder? order = null;

		if (!string.IsNullOrEmpty(externalId))
		{
			order = _paymentOrderRepository.GetByExternalId(externalId);
		}
		else if (id.HasValue)
		{
			order = _paymentOrderRepository.GetId(id.Value);
		}

		// A missing order and an order the caller may not access both give the same 404.
		if (order is null || !CanAccessCustomer(order.UserId))
		{
			return NotFound();
		}

		var document = _paymentService.RefreshPayment(order);

		return Ok(document);
	}

	/// <summary>
	/// The route segment is the literal method name. An empty orderId returns 404 without querying
	/// the repository.
	/// </summary>
	[HttpGet($"{nameof(UpdateState)}")]
	public IActionResult UpdateState(string orderId)
	{
		var order = string.IsNullOrEmpty(orderId) ? null : _paymentOrderRepository.GetByOrderId(orderId);

		if (order is null || !CanAccessCustomer(order.UserId))
		{
			return NotFound($"Not found order by id {orderId};");
		}

		// The status logged is the one stored before RefreshPayment runs. The route returns an
		// empty 200 whatever the refresh produces.
		if (_logger.IsEnabled(LogLevel.Information))
		{
			_logger.LogInformation("{OrderId};{PaymentStatus}", orderId, order.Status);
		}

		_paymentService.RefreshPayment(order);

		return Ok();
	}

	[HttpGet("History")]
	public IActionResult GetHistory(int userId, PaymentStatus? status = null)
	{
		// Resolution happens before the access check, so 0 is checked as the caller's own
		// customer.
		userId = ResolveCustomerId(userId);
		if (!CanAccessCustomer(userId))
		{
			return StatusCode(StatusCodes.Status403Forbidden);
		}

		var paymentOrders = _paymentService.GetPaymentHistory(userId, status);

		return Ok(paymentOrders);
	}

	[HttpPost("setPaymentDetails")]
	public IActionResult SetPaymentDetails(PaymentDetails payment)
	{
		if (payment is null)
		{
			return BadRequest("request can not be empty");
		}

		// The resolved id is written back into the request, so the service receives the real
		// customer id. Writing details requires the stricter customer-admin check, not plain
		// access.
		payment.UserId = ResolveCustomerId(payment.UserId);
		if (!CustomerAccessHelper.IsCustomerAdmin(_customersService, CurrentUser, payment.UserId))
		{
			return StatusCode(StatusCodes.Status403Forbidden);
		}

		bool isSuccess = _paymentService.SetPaymentDetails(payment);

		return Ok(isSuccess);
	}

	[HttpGet("getPaymentDetails")]
	public IActionResult GetPaymentDetails(int userId)
	{
		// Reading details needs only ordinary access to the customer, unlike SetPaymentDetails.
		userId = ResolveCustomerId(userId);
		if (!CanAccessCustomer(userId))
		{
			return StatusCode(StatusCodes.Status403Forbidden);
		}

		var paymentDetails = _paymentService.GetPaymentDetails(userId);

		return Ok(paymentDetails);
	}
}
