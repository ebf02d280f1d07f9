/*
 * Thin authenticated v2 API over a subscription manager. Each action reads the caller's id from
 * CurrentUser and forwards it with any request data, so every read or change the manager receives
 * is scoped to that user. Feed and List return the manager's result with 200 OK. AddNew, Update
 * and Delete return an empty 200 OK once the manager call returns.
 */
using DevGroup.iCalendar.CalDav.Server.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Controllers.Controllers.V2;
using Storage.Server.Services.Chats;
using System;
using System.Collections.Generic;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed;

/// <summary>
/// The class route combines with each action's Route, so Feed is served at
/// api/v2/Subscription/Feed.
/// </summary>
[Obsolete("Delete", error: true)]
[Authorize]
[Route("api/v2/[controller]")]
public class SubscriptionController : BaseControllerV2Disabled
{
    private readonly ISubscriptionManager _subscriptionManager;

    public SubscriptionController(ISubscriptionManager subscriptionManager)
    {
        _subscriptionManager = subscriptionManager;
    }

    /// <summary>
    /// Список действий в чате
    /// </summary>
    [HttpGet]
    [Authorize]
    [Route("Feed")]
    public IActionResult Feed()
    {
        var result = _subscriptionManager.Feeds(CurrentUser.Id);

        return Ok(result);
    }

    /// <summary>
    /// Список подпиской
    /// </summary>
    [HttpGet]
    [Authorize]
    [Route("List")]
    public IActionResult List()
    {
        return Ok(_subscriptionManager.List(CurrentUser.Id));
    }


    /// <summary>
    /// Добавление
    /// </summary>
    [HttpPost]
    [Authorize]
    [Route("Add")]
    public IActionResult AddNew(Subscription[] items)
    {
        _subscriptionManager.AddNew(items, CurrentUser.Id);
        return Ok();
    }


    /// <summary>
    /// Изменение
    /// </summary>
    [HttpPost]
    [Authorize]
    [Route("Update")]
    public IActionResult Update(Subscription item)
    {
        _subscriptionManager.Update(item, CurrentUser.Id);
        return Ok();
    }


    /// <summary>
    /// Удаление
    /// </summary>
    [HttpPost]
    [Authorize]
    [Route("Delete")]
    public IActionResult Delete(SubscriptionDeleteRequest request)
    {
        _subscriptionManager.Delete(request, CurrentUser.Id);
        return Ok();
    }
}
