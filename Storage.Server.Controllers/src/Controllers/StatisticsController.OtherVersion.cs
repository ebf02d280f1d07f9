/*
 * Exposes a single read-only endpoint that returns statistics for an optional date range straight
 * from IStatisticRepository, with no shaping in the controller; the action is hidden from API
 * explorer output.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Dal.Core;
using System;

namespace Storage.Server.Controllers.Controllers
{
    /// <summary>
    /// Statistics controller
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    public class StatisticsController : BaseController
    {
        private readonly IStatisticRepository _statisticRepository;

        /// <summary>
        /// ctor
        /// </summary>
        /// <param name="statisticRepository"></param>
        public StatisticsController(IStatisticRepository statisticRepository)
        {
            _statisticRepository = statisticRepository;
        }

        /// <summary>
        /// Returns a <see cref="Dal.Core.Entities.StatisticResponse"/> object containing statistics from
        /// <paramref name="startDate"/> to <paramref name="endDate"/>
        /// </summary>
        /// <param name="startDate">optional - initial date; only values grater than this will be returned</param>
        /// <param name="endDate">optional - end date; only values less than this will be returned</param>
        /// <returns>OK200</returns>
        [HttpGet]
        [ApiExplorerSettings(IgnoreApi = true)]
        public IActionResult Get(DateTime? startDate = null, DateTime? endDate = null)
        {
            // Both bounds may be null and are passed through unchanged, so when startDate or
            // endDate is omitted, the repository decides how that side of the range is handled.
            var statistic = _statisticRepository.Get(startDate, endDate);
            return Ok(statistic);
        }
    }
}
