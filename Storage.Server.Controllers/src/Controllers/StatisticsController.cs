/*
 * Exposes statistics from IStatisticRepository to any authenticated user, with no role check
 * beyond login.
 */
using System;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Common;
using Storage.Server.Dal.Core;

namespace Storage.Server.Controllers.Controllers
{
   [Authorize]
   [Route("api/v1/[controller]")]
    public class StatisticsController : BaseController
    {
        private readonly IStatisticRepository _statisticRepository;

        public StatisticsController(IStatisticRepository statisticRepository)
        {
            _statisticRepository = statisticRepository;
        }

        /// <summary>
        /// Hidden from generated API descriptions; both dates are optional and go to the repository
        /// unchanged, nulls included, with no check that startDate precedes endDate.
        /// </summary>
        [ApiExplorerSettings(IgnoreApi = true)]
        [HttpGet]
        public IActionResult Get(DateTime? startDate = null, DateTime? endDate = null)
        {
            var response = _statisticRepository.Get(startDate, endDate);
            return Ok(response);
        }
    }
}
