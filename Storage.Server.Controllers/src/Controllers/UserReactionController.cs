using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Common;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Controllers.Common;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Reactions;
using Storage.Server.Services.AccessRights;

namespace Storage.Server.Controllers.Controllers;

/// <summary>
/// User Reactions API methods
/// </summary>
[Authorize]
[Route("api/v1/[controller]")]
public class UserReactionController : BaseController
{
    private readonly IUserReactionRepository _userReactionRepository;
    private readonly ISharedService _sharedService;
    private readonly IEmailMessageRepository _emailMessageRepository;

    /// <summary>
    /// Ctor
    /// </summary>
    public UserReactionController(IUserReactionRepository userReactionRepository, ISharedService sharedService, IEmailMessageRepository emailMessageRepository)
    {
        _userReactionRepository = userReactionRepository;
        _sharedService = sharedService;
        _emailMessageRepository = emailMessageRepository;
    }

    #region public

    /// <summary>
    /// Sets user reaction
    /// </summary>
    /// <remarks>
    /// Sample request:
    ///
    ///     POST
    ///     entityType=11;
    ///     entityId=43287874;
    ///     type=1;
    /// </remarks>
    /// <param name="entityType">Entity Type</param>
    /// <param name="entityId">Entity Id</param>
    /// <param name="type">Reaction Type</param>
    [HttpPut,Route("")]
    public IActionResult Set(EntityTypes entityType, long entityId, int type)
    {
        // Every action checks access to the entity first and answers NotAcceptable rather than
        // Forbidden when it is denied.
        CheckRights(entityType, entityId);
        // The id is wrapped in an array because the repository adds reactions for a batch of
        // entities.
        _userReactionRepository.Add(new[]{entityId}, CurrentUser.Id, entityType, type);
        var result = new {entityType, entityId, type};
        return Ok(result);
    }

    /// <summary>
    /// Gets reaction counts for entity
    /// </summary>
    /// <remarks>
    /// Sample request:
    ///
    ///     GET
    ///     entityType=11;
    ///     entityId=43287874;
    /// </remarks>
    /// <param name="entityType">Entity Type</param>
    /// <param name="entityId">Entity Id</param>
    [HttpGet,Route("")]
    public IActionResult Get(EntityTypes entityType, long entityId)
    {
        CheckRights(entityType, entityId);
        var ids = new List<long> { entityId };
        if (entityType == EntityTypes.EmailMessage)
        {
            ids.AddRange(_emailMessageRepository.GetLinked(entityId));
        }
        // For an email message, reactions on its linked messages are summed under the requested
        // id; Distinct keeps an id from being counted twice if it is also returned as linked.
        var counters = _userReactionRepository.GetMetrics(ids.Distinct().ToList(), entityType);
        // Zero counters are dropped and the rest grouped by reaction type, so each type appears at
        // most once in the result.
        var counts = counters.Where(x => x.Count > 0).GroupBy(x => x.Type);
        // The capacity is only a size hint taken from the raw counters; the list holds one entry
        // per type.
        var r = new List<Entities.UserReactionCounterModel>(counters.Count);
        foreach (var count in counts)
        {
            r.Add(new Entities.UserReactionCounterModel
            {
                Id = entityId,
                Type = count.Key,
                Count = count.Sum(x => x.Count),
            });
        }
        return Ok(r);
    }

    /// <summary>
    /// Gets reactions of current user for entity
    /// </summary>
    /// <param name="entityType">Entity Type</param>
    /// <param name="entityId">Entity Id</param>
    [HttpGet,Route("User")]
    public IActionResult GetUser(EntityTypes entityType, long entityId)
    {
        CheckRights(entityType, entityId);
        var r = _userReactionRepository.Get(CurrentUser.Id, entityType, entityId);
        return Ok(r);
    }
    #endregion
    
    /// <summary>
    /// only for the current user
    /// </summary>
    private void CheckRights(EntityTypes entityType, long entityId)
    {
        if (!_sharedService.HasRights(entityType, entityId, CurrentUser))
            throw new ApiException(ApiStatusCode.NotAcceptable, $"Can not access to {entityId}; {entityType}");
    }
}
