/*
 * Returns the service health entries that the health service computes for the current user and a
 * customer id from the query string, wrapped in an object with a Services property.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.ServicesHealth;

namespace Storage.Server.Controllers.Controllers
{
    [Route("api/v1/[controller]")]
    [Authorize]
    public class ServicesHealthController : BaseController
    {
        private readonly ICheckHealthService _checkHealthService;

        public ServicesHealthController(ICheckHealthService checkHealthService)
        {
            _checkHealthService = checkHealthService;
        }
        
        [HttpGet]
        [Route("")]
        public async Task<IActionResult> GetList([FromQuery] int customerId, CancellationToken cancellationToken)
        {
            // customerId is 0 when absent from the query. The request's cancellation token is
            // passed through to the service.
            var res = await _checkHealthService.GetHealthsAsync(CurrentUser, customerId, cancellationToken)
                .ConfigureAwait(false);
            return Ok(new
            {
                Services = res
            });
        }
    }
}
