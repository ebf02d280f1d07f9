/*
 * Serves the tariff catalogue and a usage summary of the caller's current tariff. The summary
 * combines the latest tenant quota record, the tariff definition, the customer's user count and
 * disk metrics. If the customer has no quota record yet, the first request creates a Start-tariff
 * record instead of returning a summary. Exceptions are logged and turned into 400.
 */
using Microsoft.Extensions.Logging;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Npgsql.Replication.PgOutput.Messages;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Payments;
using Storage.Server.Contracts.Payments.Entities;
using Storage.Server.Contracts.Payments.Messages;
using Storage.Server.Contracts.Payments.Repositories;
using Storage.Server.Contracts.Payments.Repositories.Entities;
using Storage.Server.Controllers.Common;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Auth.Entities;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Impl.Payments;
using Swashbuckle.AspNetCore.Annotations;
using System.Text.Json;
using static System.Net.Mime.MediaTypeNames;
using System.Net.Sockets;
using Storage.Server.Controllers.Controllers.Payments.Entities;
using TenantQuotaState = Storage.Server.Contracts.Payments.Repositories.TenantQuotaState;

namespace Storage.Server.Controllers.Controllers.Payments;

[ApiController]
[Route("api/[controller]")]
public class TariffController(ILogger<TenantController> logger,
	IPaymentTariffRepository paymentTariffRepository, IUserRepository userRepository, IUserQuotasRepository userQuotasRepository, ICustomersService customersService,
	ITenantQuotaRepository tenantQuotaRepository) : BaseController
{
	private readonly ILogger<TenantController> _logger = logger;
	private readonly IPaymentTariffRepository _paymentTariffRepository = paymentTariffRepository;
	private readonly IUserRepository _userRepository = userRepository;
	private readonly IUserQuotasRepository _userQuotasRepository = userQuotasRepository;
	private readonly ICustomersService _customersService = customersService;
	private readonly ITenantQuotaRepository _tenantQuotaRepository = tenantQuotaRepository;

	/// <summary>
	/// A null result from the repository gives an empty 200 rather than 404.
	/// </summary>
	[Authorize]
	[HttpGet("")]
	public IActionResult Get()
	{
		try
		{
			var data = _paymentTariffRepository.GetAll();
			if(data is not null) return Ok(data);
			return Ok();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "{ExMessage}", ex.Message);
			return BadRequest();
		}
	}

	[Authorize]
	[HttpGet("getUserTariff")]
	public IActionResult GetUserTariff(int? userId = null)
	{
		try
		{
			var customerId = CurrentUser.CustomerId;
			
			// Takes the last record in the order the repository returns, or null when the customer
			// has none.
			var tenantTariff = _tenantQuotaRepository.GetTariffByTenantId(customerId).LastOrDefault();
			if (tenantTariff == null)
			{
                // If no Start tariff is defined, execution falls through with tenantTariff still
                // null and ends in 400.
                var tariff = _paymentTariffRepository.GetAll().FirstOrDefault(x => x.Type == PaymentTariffType.Start);
                if (tariff is not null)
                {
					var customer = _customersService.GetById(customerId);
					var count = 1;

					// Registration quota for one active user. MaxTotalSize is 1 × DiskSpace, for
					// example 1 × 10240 = 10240. Stamp is set one month ahead, so the status reads
					// Enabled until then.
					TenantQuota tenantQuo = new TenantQuota
					{
						Name = customer.Alias,
						ActiveUsers = count,
						MaxFileSize = 100,
						MaxTotalSize = count * tariff!.DiskSpace,
						Visible = TenantQuotaState.Visible,
						TenantId = customer.Id,
						Price = (double)tariff.Price,
						TotalPrice = 0,
						TariffId = tariff.Id,
						Stamp = DateTime.UtcNow.AddMonths(1), // тариф стартовый сразу согласно требованию
						Quantity = tariff.Period,
						Comment = "Registration",
						CreateOn = DateTime.UtcNow
					};
					_tenantQuotaRepository.Save(tenantQuo);
					// The first call returns 200 with a null body. The summary appears on the next
					// call, once the saved record is found.
					return Ok(null);
				}
            }

			var disk = _userQuotasRepository.GetMetricsByCustomer(customerId);
			var userCount = _userRepository.Count(new UserListConditions
			{
				CustomerIds = [customerId]
			});

			if (tenantTariff != null)
			{
				var tariff = _paymentTariffRepository.GetById(tenantTariff.TariffId);
				var diskUsedMemory = disk?.UsedMemory ?? 0;

				if (diskUsedMemory > 0)
				{
					// Shifting right by 20 divides by 1,048,576 and rounds down, so 5,242,880
					// becomes 5 and anything under 1,048,576 becomes 0. Zero and negative values
					// are left as they are.
					diskUsedMemory = diskUsedMemory >> 20;
				}

				// Status is Enabled while Stamp is still later than the current UTC time. Name
				// falls back to a fixed default when the tariff id no longer resolves.
				var responseTariff = new UserTariff
				{
					Date = tenantTariff.Stamp,
					UserCounter = new UserTariffCounter
					{
						CurrentAmount = userCount,
						PossibleAmount = tenantTariff.ActiveUsers,
					},
					Id = tenantTariff.TariffId,
					Name = tariff?.Name ?? "Облачный офис",
					Status = tenantTariff.Stamp > DateTime.UtcNow ? UserTariffStatus.Enabled : UserTariffStatus.Disabled,
					DiskCounter = new UserTariffCounter
					{
						PossibleAmount = tenantTariff.MaxTotalSize,
						CurrentAmount = diskUsedMemory,
					},
					Tariff = tariff
				};
				return Ok(responseTariff);
			}
			else
			{
				// Reached only when no quota record existed and no Start tariff was available to
				// create one.
				return BadRequest();
			}
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "{ExMessage}", ex.Message);
			return BadRequest();
		}
	}
}
