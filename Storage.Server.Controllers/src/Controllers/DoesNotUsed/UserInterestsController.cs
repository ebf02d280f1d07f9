/*
 * Provides v1 endpoints to create, fetch by id and search user interest records. Add first logs an
 * AddFavorite action for the caller carrying the whole request, then saves one UserInterest per
 * name and returns the saved objects. Get wraps its single id in a list for the repository's
 * multi-id lookup. Search passes the pattern straight to the repository.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Extensions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.UserActions;
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.V2.Contacts;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed;

[Obsolete("Delete", error: true)]
[Authorize]
[Route("api/v1/[controller]")]
public class UserInterestsController : BaseController
{
    private readonly IUserInterestsRepository _userInterestsRepository;
    private readonly IUserActionService _actionService;

    public UserInterestsController(
        IUserInterestsRepository userInterestsRepository, 
        IUserActionService actionService)
    {
        _userInterestsRepository = userInterestsRepository;
        _actionService = actionService;
    }

    [HttpPost]
    public IActionResult Add([FromBody] UserInterestsRequest request)
    {
        // The log is written before any save, so it is recorded even if a later save throws.
        _actionService.LogUserActions(
            CurrentIdentity.UserId, 
            UserActionType.AddFavorite, 
            request, 
            "Добавили в избранное");

        List<UserInterest> model = new List<UserInterest>();
        // Only Names is read; Ids is not used here. Two names give two saves and a two-item
        // response, and a null Names throws when enumerated.
        foreach (var name in request.Names)
        {
            UserInterest item = new UserInterest() { Name = name };
            _userInterestsRepository.Save(item);
            // The same instance passed to Save is returned, so any change Save makes to it shows
            // in the response.
            model.Add(item);
        }

        return Ok(model);
    }

    [HttpGet]
    public IActionResult Get(long id)
    {
        List<UserInterest> model = _userInterestsRepository.Get(new List<long> { id });
        return Ok(model);
    }

    [Route("Search")]
    [HttpGet]
    public IActionResult Search(string like)
    {
        var items = _userInterestsRepository.GetLike(like);
        return Ok(items);
    }
}

public sealed class UserInterestsRequest
{
    public string[] Names { get; set; }
    public long[] Ids { get; set; }
}
