/*
 * Returns the list of time zones supplied by ICalendarService to any authenticated caller; the
 * controller adds no filtering or formatting of its own.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Services.Events;

namespace Storage.Server.Controllers.Controllers
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class TimezoneController : BaseController
    {
        #region Constructor
        private readonly ICalendarService _calendarService;

        public TimezoneController(ICalendarService calendarService)
        {
            _calendarService = calendarService;
        }
        #endregion

        #region Public actions
        /// <summary>
        /// Get list of timezones
        /// </summary>
        [HttpGet]
        [Route("")]
        public IActionResult GetTimezones()
        {
            // The result is returned as-is in a 200 response, so its shape is whatever
            // GetTimeZones produces.
            return Ok(_calendarService.GetTimeZones());
        }
        #endregion
    }
}
