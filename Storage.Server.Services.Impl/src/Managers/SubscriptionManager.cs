using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Services.Chats;

namespace Storage.Server.Services.Impl.Managers;

/// <summary>
/// A user's subscription channels: the subscriptions the user has switched on (<see cref="IUserSubscriptionRepository"/>)
/// and their feed items. A user changes or deletes only a subscription of its own.
/// </summary>
public sealed class SubscriptionManager : ISubscriptionManager
{
    private readonly ISubscriptionRepository _subscriptionRepository;
    private readonly IUserSubscriptionRepository _userSubscriptionRepository;
    private readonly ISubscriptionFeedRepository _subscriptionFeedRepository;
    private readonly ILogger<SubscriptionManager> _logger;

    public SubscriptionManager(
        ISubscriptionRepository subscriptionRepository,
        IUserSubscriptionRepository userSubscriptionRepository,
        ISubscriptionFeedRepository subscriptionFeedRepository,
        ILogger<SubscriptionManager> logger)
    {
        _subscriptionRepository = subscriptionRepository;
        _userSubscriptionRepository = userSubscriptionRepository;
        _subscriptionFeedRepository = subscriptionFeedRepository;
        _logger = logger;
    }

    public IEnumerable<Subscription> List(long userId)
    {
        return _subscriptionRepository.GetByUser(userId);
    }

    /// <summary>
    /// Stores the items as new subscriptions (an id sent along is not used) and switches them on for the user.
    /// </summary>
    public void AddNew(Subscription[] request, long userId)
    {
        ArgumentNullException.ThrowIfNull(request);

        var items = request.Where(x => x != null).ToList();
        foreach (var item in items)
        {
            item.Id = 0;
        }

        _subscriptionRepository.Save(items);
        _userSubscriptionRepository.Save(items
            .Select(x => new UserSubscription { UserId = userId, SubscriptionId = x.Id, IsEnabled = true })
            .ToList());
    }

    public void Update(Subscription request, long userId)
    {
        ArgumentNullException.ThrowIfNull(request);
        EnsureOwnSubscription(request.Id, userId);

        _subscriptionRepository.Save(new[] { request });
    }

    public IEnumerable<SubscriptionFeed> Feeds(long userId)
    {
        var ids = _subscriptionRepository.GetByUser(userId).Select(x => x.Id).ToList();
        return _subscriptionFeedRepository.GetBySubscription(ids, null);
    }

    /// <summary>
    /// Marks the subscription deleted; the note sent with the request goes to the log.
    /// </summary>
    public void Delete(SubscriptionDeleteRequest request, long userId)
    {
        ArgumentNullException.ThrowIfNull(request);
        EnsureOwnSubscription(request.Id, userId);

        _subscriptionRepository.Delete(request.Id);
        _logger.LogInformation("Subscription {SubscriptionId} deleted by user {UserId}: {CommentDelete}",
            request.Id, userId, request.CommentDelete);
    }

    private void EnsureOwnSubscription(long subscriptionId, long userId)
    {
        if (!_subscriptionRepository.GetByUser(userId).Any(x => x.Id == subscriptionId))
        {
            throw new ApiException(ApiStatusCode.NotAcceptable, ApiReasonCode.NoRights, "NoRights");
        }
    }
}
