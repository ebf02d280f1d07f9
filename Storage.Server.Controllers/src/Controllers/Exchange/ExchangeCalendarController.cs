/*
 * Starts calendar sync jobs and lists calendars, deciding access on each call. A super admin may
 * sync everything, while a customer's admin may sync or list only that customer. The sync
 * endpoints only publish a message to the bus and answer 202 Accepted with a new correlation id,
 * which is also placed in the message. Listing awaits the sync service. IsCustomerAdmin passes the
 * customers service, CurrentUser and the customer id to CustomerAccessHelper.
 */
#nullable enable
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.AspNetCore.Authorization;
using Storage.Server.Common.Exceptions;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Messages.Exchange;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Events;
using Storage.Server.Services.Events.Entities;
using SysExCalendar = Storage.Server.Services.Events.Entities.ExchangeUserCalendarInfo;

namespace Storage.Server.Controllers.Controllers.Exchange;

[Authorize]
[Route("api/v1/[controller]")]
public sealed class ExchangeCalendarController : BaseController
{
    private readonly ISingleRmqBus _bus;
    private readonly IExchangeCalendarSyncService _syncService;
    private readonly ICustomersService _customersService;

    public ExchangeCalendarController(ISingleRmqBus bus, IExchangeCalendarSyncService syncService, ICustomersService customersService)
    {
        _bus = bus;
        _syncService = syncService;
        _customersService = customersService;
    }

    /// <summary>
    /// Триггер синхронизации всех календарей.
    /// Только ServerSuperAdmin. Для конкретного customer — используйте /sync/{customerId}.
    /// </summary>
    [HttpPost("sync")]
    public IActionResult EnqueueSyncAll()
    {
        // A missing user and a user who is not a super admin both get 403, because null != true is
        // true.
        if (CurrentUser?.IsSuperAdmin() != true)
        {
            return StatusCode(403);
        }

        // The "N" format gives 32 hex digits with no hyphens. The same value goes into the message
        // and into the 202 body.
        var correlation = Guid.NewGuid().ToString("N");
        _bus.Publish(new ExchangeCalendarSyncMessage { CorrelationId = correlation });
        return Accepted(new { correlationId = correlation });
    }

    /// <summary>
    /// Триггер синхронизации для конкретного customer. Разрешено Customer-админам.
    /// </summary>
    [HttpPost("sync/{customerId:int}")]
    public IActionResult EnqueueSyncCustomer([FromRoute] int customerId)
    {
        // The int route constraint rejects non-numeric ids before this point. Zero and negative
        // ids get 400 before any access check.
        if (customerId <= 0)
        {
            return BadRequest("customerId must be > 0");
        }

        if (!IsCustomerAdmin(customerId))
        {
            return StatusCode(403);
        }

        var correlation = Guid.NewGuid().ToString("N");
        _bus.Publish(new ExchangeCalendarSyncCustomerMessage { CustomerId = customerId, CorrelationId = correlation });
        return Accepted(new { correlationId = correlation, customerId });
    }

    /// <summary>
    /// Список календарей пользователей customer'а в Exchange.
    /// Разрешено Customer-админам.
    /// </summary>
    [HttpGet("calendars/{customerId:int}")]
    public async Task<Microsoft.AspNetCore.Mvc.ActionResult<IReadOnlyCollection<SysExCalendar>>> GetCalendars([FromRoute] int customerId)
    {
        if (!IsCustomerAdmin(customerId))
        {
            return StatusCode(403);
        }

        // RequestAborted cancels the call if the client disconnects. There is no range check on
        // customerId here, so a non-positive id goes straight to the admin check.
        var result = await _syncService.GetCalendarsAsync(customerId, HttpContext.RequestAborted).ConfigureAwait(false);
        return Ok(result);
    }

    private bool IsCustomerAdmin(int customerId)
    {
        return CustomerAccessHelper.IsCustomerAdmin(_customersService, CurrentUser, customerId);
    }
}
