/*
 * Lets the caller view and save their own subscriptions and read the feed built from them. Feed
 * collects the SubscriptionId of each of the caller's subscription records and asks the feed
 * repository for matching entries. Me returns those records directly. AddNew maps the posted items
 * to UserSubscription entities owned by the caller and saves them in one call. Feed and Me
 * serialize their results to indented JSON with Newtonsoft and hand that string to Ok.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Controllers.Controllers.V2;
using System;
using System.Linq;

namespace Storage.Server.Controllers.Controllers.DoesNotUsed;

[Obsolete("Delete", error: true)]
[Authorize]
[Route("api/v2/[controller]")]
public class UserSubscriptionController : BaseControllerV2Disabled
{
    private readonly IUserSubscriptionRepository _userSubscriptionRepository;
    private readonly ISubscriptionFeedRepository _subscriptionFeedRepository;

    public UserSubscriptionController(
        IUserSubscriptionRepository userSubscriptionRepository,
        ISubscriptionFeedRepository subscriptionFeedRepository)
    {
        _userSubscriptionRepository = userSubscriptionRepository;
        _subscriptionFeedRepository = subscriptionFeedRepository;
    }

    /// <summary>
    /// Список действий в чате
    /// </summary>
    [HttpGet]
    [Authorize]
    [Route("Feed")]
    public IActionResult Feed(DateTime? timestamp)
    {
        var userId = CurrentUser.Id;
        // Select is deferred, so the projection runs only when the feed repository enumerates it.
        var subscriptions =
            _userSubscriptionRepository.GetByUserId(userId).Select(x => x.SubscriptionId);
        var result = JsonConvert.SerializeObject(
            _subscriptionFeedRepository.GetBySubscription(
                subscriptions, null),
            Formatting.Indented);

        return Ok(result);
    }

    /// <summary>
    /// Список подпиской
    /// </summary>
    [HttpGet]
    [Authorize]
    [Route("Me")]
    public IActionResult Me()
    {
        var userId = CurrentUser.Id;
        var result = JsonConvert.SerializeObject(
            _userSubscriptionRepository.GetByUserId(userId),
            Formatting.Indented);

        return Ok(result);
    }

    [HttpPost]
    [Authorize]
    [Route("Add")]
    public IActionResult AddNew(UserSubscriptionLocal[] items)
    {
        var userId = CurrentUser.Id;
        // UserId is taken from the caller rather than from the item, and the item's Timestamp is
        // not copied.
        var collection = items.Select(item => new UserSubscription
        {
            Id = item.Id,
            UserId = userId,
            IsEnabled = item.IsEnabled,
            SubscriptionId = item.SubscriptionId
        })
            .ToList();
        _userSubscriptionRepository.Save(collection);
        return Ok();
    }
}

/// <summary>
/// Posted shape for AddNew; Id, SubscriptionId and IsEnabled are copied onto the entity.
/// </summary>
public sealed class UserSubscriptionLocal
{
    public long Id { get; set; }
    public long SubscriptionId { get; set; }
    public bool IsEnabled { get; set; }

    public DateTime Timestamp { get; set; }
}
