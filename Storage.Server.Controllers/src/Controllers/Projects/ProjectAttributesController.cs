using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Contracts.Projects;
using Storage.Server.Services.Projects;

namespace Storage.Server.Controllers.Controllers.Projects
{
    /// <summary>
    /// Контроллер для атрибутов проекта.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
    public class ProjectAttributesController : BaseController2
    {
        private readonly IProjectService _projectService;

        /// <inheritdoc />
        public ProjectAttributesController(IProjectService projectService)
        {
            _projectService = projectService;
        }

        /// <summary>
        /// Получить список привязок свойств.
        /// </summary>
        /// <param name="projectId">Идентификатор проекта</param>
        [HttpGet]
        [Route("")]
        public IActionResult GetLinks(long projectId)
        {
            var attLinks = _projectService.GetAttLinks(projectId, CurrentUser);
            return Ok(attLinks);
        }

        /// <summary>
        /// Сохранить/обновить свойство и привязку к проекту.
        /// </summary>
        /// <remarks>
        /// Если свойства (Attribute) с таким именем не существует в базе, то произойдет создание свойства проекта 
        /// и привязка к проекту.
        /// Если свойство (Attribute) существует, произойдет только привязка к проекту.
        /// </remarks>
        /// <param name="request">Информация о проекте и о свойстве для привязки</param>
        [HttpPost]
        [Route("")]
        public IActionResult Save([FromBody] ProjectAttributeLink request)
        {
            // A null request passes this check, since null < 0 is false, and is rejected only by
            // the name check below.
            if (request?.ProjectId < 0)
                return BadRequest();

            // The name must contain a non-space character, because attributes are matched by name
            // when saving.
            if (string.IsNullOrWhiteSpace(request?.Name))
                return BadRequest("Name can not be empty");

            // An attribute sent without a type is stored as a string attribute.
            if (!request.Type.HasValue)
                request.Type = ProjectAttributeType.Text;

            var attLink = _projectService.Save(request, CurrentUser);
            return Ok(attLink);
        }

        /// <summary>
        /// Отвязать свойство от проекта.
        /// </summary>
        /// <param name="projectId">Идентификатор проекта</param>
        /// <param name="attributeId">Идентификатор свойства</param>
        [HttpDelete]
        [Route("")]
        public IActionResult Delete(long projectId, long attributeId)
        {
            // Project id zero is allowed; only negative ids are rejected before the service call.
            if (projectId < 0)
                return BadRequest();

            _projectService.DeleteAttribute(projectId, attributeId, CurrentUser);
            return Ok();
        }
    }
}
