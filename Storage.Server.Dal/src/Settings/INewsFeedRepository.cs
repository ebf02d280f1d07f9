/*
 * Reads news feeds by id, by type and customer, or through a user's subscriptions. It also links
 * subscription changes for a user, finds feeds by id for a user, and marks feeds read with an
 * optional date.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Settings.Entities;

namespace Storage.Server.Dal.Settings;

public interface INewsFeedRepository
{
    NewsFeed Get(long id);

    List<NewsFeed> GetAll(NewsFeedType type, int customerId);

    IEnumerable<NewsFeed> CustomerNewsFeeds(int customerId);

    List<NewsFeed> GetSubscriptions(NewsFeedType type, User user);

    List<NewsFeed> GetUserSubscriptions(int userId, NewsFeedType? type);

    void Link(long userId, List<NewsFeedChange> changes);

    List<NewsFeed> Find(List<long> ids, User user);

    void MarkAsRead(List<int> ids, User user, System.DateTime? readDate);
}
