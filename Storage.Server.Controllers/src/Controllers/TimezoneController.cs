/*
 * Gives signed-in users the time zone list from the calendar service.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.Events;

namespace Storage.Server.Controllers.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class TimezoneController: BaseController
    {
        private readonly ICalendarService _calendarService;
        public TimezoneController(ICalendarService calendarService)
        {
            _calendarService = calendarService;
        }

        [HttpGet]
        [Route("")]
        public IActionResult GetTimezones()
        {
            // Whatever GetTimeZones returns is serialized as is.
            return Ok(_calendarService.GetTimeZones());
        }
    }
}
