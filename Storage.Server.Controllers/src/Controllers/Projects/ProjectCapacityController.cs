using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Contracts.Projects;
using Storage.Server.Services.Projects;

namespace Storage.Server.Controllers.Controllers.Projects
{
    /// <summary>
    /// Контроллер расчета производственной мощности проекта.
    /// </summary>
    [Route("api/v1/[controller]")]
    [Authorize]
    public sealed class ProjectCapacityController : BaseController2
    {
        private readonly IProjectCapacityService _service;

        /// <inheritdoc />
        public ProjectCapacityController(IProjectCapacityService service)
        {
            _service = service;
        }

        /// <summary>
        /// Получить коэффициенты проекта.
        /// </summary>
        [HttpGet]
        [Route("Settings/{projectId:long}")]
        public IActionResult GetSettings(long projectId) =>
            Ok(_service.GetSettings(projectId, CurrentUser));

        /// <summary>
        /// Сохранить коэффициенты проекта.
        /// </summary>
        [HttpPut]
        [Route("Settings/{projectId:long}")]
        public IActionResult SaveSettings(long projectId, [FromBody] SaveProjectCapacitySettingsRequest request) =>
            Ok(_service.SaveSettings(projectId, request, CurrentUser));

        /// <summary>
        /// Получить или сформировать расчет производственной мощности спринта.
        /// </summary>
        [HttpGet]
        [Route("Sprint/{sprintId:long}")]
        public IActionResult GetSprintCapacity(long sprintId) =>
            Ok(_service.GetSprintCapacity(sprintId, CurrentUser));

        /// <summary>
        /// Сохранить участников и доступные времена спринта.
        /// </summary>
        [HttpPut]
        [Route("Sprint/{sprintId:long}/Members")]
        public IActionResult SaveSprintMembers(long sprintId, [FromBody] SaveSprintCapacityMembersRequest request) =>
            Ok(_service.SaveSprintMembers(sprintId, request, CurrentUser));

        /// <summary>
        /// Сбросить снимок расчета к текущим коэффициентам проекта.
        /// </summary>
        [HttpPost]
        [Route("Sprint/{sprintId:long}/Snapshot/Reset")]
        public IActionResult ResetSnapshot(long sprintId) =>
            Ok(_service.ResetSnapshot(sprintId, CurrentUser));
    }
}
