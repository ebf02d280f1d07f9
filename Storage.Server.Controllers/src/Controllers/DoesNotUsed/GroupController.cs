/*
 * Returns the groups of the current user's customer at GET api/v1/Group, filtered by type id and
 * by an optional name prefix.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Controllers.Common;
using Storage.Server.Dal.Groups;
using System;
using System.Linq;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed
{
    [Authorize]
    [Route("api/v1/[controller]")]
    [Obsolete("Delete", true)]
    public class GroupController : BaseController
    {
        private readonly IGroupRepository _groupRepository;

        public GroupController(IGroupRepository groupRepository)
        {
            _groupRepository = groupRepository;
        }

        [HttpGet]
        [Route("")]
        public IActionResult Get(string like, int type)
        {
            // A null or empty like skips the name test; for like Sa and type 2, only groups of
            // type 2 whose Name starts with Sa are returned.
            var result = _groupRepository
                .Get(CurrentUser.CustomerId)
                .Where(x => x.TypeId == type && (string.IsNullOrEmpty(like) || x.Name.StartsWith(like)));

            return Ok(result);
        }
    }
}
