/*
 * Serves the HTTP API that links projects with flexible tables: saving, adding, reading by link,
 * project or table id, reordering, changing state and deleting. Each action rejects a null body or
 * a negative id with 400 and passes the request and CurrentUser to
 * IProjectFlexibleTableLinkService. The Bulk route does no saving of its own: it runs ChangeState
 * on each model in turn.
 */
using Storage.Server.Contracts.Projects;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.Projects;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Linq;

namespace Storage.Server.Controllers.Controllers.Projects
{
    [Authorize]
    [Route("api/v1/[controller]")]
    public class ProjectFlexibleTableLinkController : BaseController
    {
        private readonly IProjectFlexibleTableLinkService _projectFlexibleTableLinkService;

        public ProjectFlexibleTableLinkController(IProjectFlexibleTableLinkService service)
        {
            _projectFlexibleTableLinkService = service;
        }

        [HttpPut, Route("")]
        public IActionResult Save([FromBody] SaveProjectFlexibleTableLinkRequest request)
        {
            if (request == null)
            {
                return BadRequest("request is null");
            }

            var result = _projectFlexibleTableLinkService.Save(request, CurrentUser);
            // The saved link is wrapped in ItemResponse rather than returned bare.
            return Ok(new ItemResponse<ProjectFlexibleTableLink>(result));
        }

        [HttpGet, Route("")]
        public IActionResult Get(long id)
        {
            // Only negative ids are rejected; an id of 0 reaches the service.
            if (id < 0)
            {
                return BadRequest("Request is null");
            }
            var res = _projectFlexibleTableLinkService.Get(id, CurrentUser);
            return Ok(res);
        }

        [HttpGet, Route("GetByProjectId")]
        public IActionResult GetByProjectId(long projectId)
        {
            if (projectId < 0)
            {
                return BadRequest("ProjectId is incorrect");
            }
            var res = _projectFlexibleTableLinkService.GetTableIdsByProjectId(projectId, CurrentUser);
            return Ok(res);
        }

        [HttpGet, Route("GetByTableId")]
        public IActionResult GetByTableId(long tableId)
        {
            if (tableId < 0)
            {
                return BadRequest("TableId is incorrect");
            }
            // ToList turns the service's sequence into a list before the response is built.
            var res = _projectFlexibleTableLinkService.GetProjectIdsByTableId(tableId, CurrentUser).ToList();
            return Ok(res);
        }

        [HttpPost, Route("")]
        public IActionResult Add([FromBody] AddProjectFlexibleTableLinkRequest request)
        {
            if (request == null)
            {
                return BadRequest("Request is null");
            }
            var link = _projectFlexibleTableLinkService.Add(request, CurrentUser);
            // Only the new link's Id is returned, not the whole link.
            return Ok(link.Id);
        }

        [HttpPut, Route("Order")]
        public IActionResult ChangeFieldOrder([FromBody] ProjectFlexibleTableLink request)
        {
            if (request == null)
            {
                return BadRequest("Null or empty request");
            }
            _projectFlexibleTableLinkService.UpdateOrder(request, CurrentUser);
            return Ok();
        }
        [HttpPut, Route("State")]
        public IActionResult ChangeState([FromBody] ProjectFlexibleTableLink request)
        {
            if (request == null)
            {
                return BadRequest("Null or empty request");
            }
            // Any state change on the link is left to the service, which gets the full link model.
            _projectFlexibleTableLinkService.ChangeState(request, CurrentUser);
            return Ok();
        }

        /// <summary>
        /// The Bulk route applies ChangeState to each model in order. A null entry makes
        /// ChangeState return a 400 that the loop does not check, so that entry is skipped, and the
        /// response echoes the input array.
        /// </summary>
        [HttpPost, Route("Bulk")]
        public IActionResult Save([FromBody] ProjectFlexibleTableLink[] models)
        {
            if (models == null)
            {
                return BadRequest("Empty request");
            }
            foreach (var item in models)
            {
                ChangeState(item);
            }

            return Ok(models);
        }

        [HttpDelete, Route("")]
        public IActionResult Delete(long id)
        {
            // Deletes by id with no id check here.
            _projectFlexibleTableLinkService.Delete(id, CurrentUser);
            return Ok();
        }
    }
}
