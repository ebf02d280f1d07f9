using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.UserHiddenEntities.Entities;
using Storage.Server.Services.UserHiddenEntities;

namespace Storage.Server.Controllers.UserHiddenEntities
{
    /// <summary>
    /// Контроллер для работы со скрытыми сущностями.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    public class UserHiddenEntitiesController : BaseController
    {
        private readonly IUserHiddenEntitiesService _userHiddenEntitiesService;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserHiddenEntitiesController"/> class.
        /// </summary>
        public UserHiddenEntitiesController(IUserHiddenEntitiesService userHiddenEntitiesService)
        {
            _userHiddenEntitiesService = userHiddenEntitiesService;
        }

        /// <summary>
        /// Add to hidden entities.
        /// </summary>
        /// <param name="request">Request controller.</param>
        /// <returns>Ok.</returns>
        [HttpPost]
        [Route("")]
        public IActionResult Add([FromBody] UserHiddenEntitiesRequest request)
        {
            // A missing or unparseable JSON body binds to null, so it is rejected here rather than
            // reaching the service.
            if (request == null)
            {
                return BadRequest("Request can not be null");
            }

            // The hidden mark is stored per current user, so hiding an item affects only the
            // caller's view.
            _userHiddenEntitiesService.Save(request.EntityId, request.EntityType, CurrentUser);

            return Ok();
        }

        /// <summary>
        /// Remove from hidden entities.
        /// </summary>
        /// <param name="request">Request controller.</param>
        /// <returns>Ok.</returns>
        [HttpDelete]
        [Route("")]
        public IActionResult Delete([FromBody] UserHiddenEntitiesRequest request)
        {
            if (request == null)
            {
                return BadRequest("Request can not be null");
            }

            // Removal is keyed on the same id, type and user triple that Add stores.
            _userHiddenEntitiesService.Remove(request.EntityId, request.EntityType, CurrentUser);

            return Ok();
        }
    }
}
