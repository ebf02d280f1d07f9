/*
 * Contract for a user's subscriptions: listing, adding several at once, updating one, reading
 * feeds and deleting by request, all scoped by user id.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Chat.Entities;

#nullable enable
namespace Storage.Server.Services.Chats;

public interface ISubscriptionManager {
    IEnumerable<Subscription> List(long userId);
    void AddNew(Subscription[] request, long userId);
    void Update(Subscription request, long userId);
    IEnumerable<SubscriptionFeed> Feeds(long userId);
    void Delete(SubscriptionDeleteRequest request, long userId);
}
