using Dapper;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Chats;

/// <summary>
/// Items published in the subscriptions' feeds; an item is known by its subscription and post id.
/// </summary>
public sealed class SubscriptionFeedRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), ISubscriptionFeedRepository
{
    /// <summary>
    /// Adds each item, or updates the stored item with the same subscription and post id; every
    /// item gets the id and timestamp of its row.
    /// </summary>
    public List<SubscriptionFeed> Save(IEnumerable<SubscriptionFeed> items)
    {
        var list = items?.ToList() ?? new List<SubscriptionFeed>(0);
        using var db = GetConnection();
        foreach (var item in list)
        {
            var row = db.QuerySingle<(long Id, DateTime Timestamp)>(@"INSERT INTO public.""SubscriptionFeeds""
                (""PublishTime"", ""SubscriptionId"", ""Title"", ""Type"", ""Content"", ""PostId"", ""ClusterId"", ""HostId"")
                VALUES (:PublishTime, :SubscriptionId, :Title, :Type, :Content, :PostId, :ClusterId, :HostId)
                ON CONFLICT (""SubscriptionId"", ""PostId"") DO UPDATE SET ""PublishTime"" = EXCLUDED.""PublishTime"", ""Title"" = EXCLUDED.""Title"",
                    ""Type"" = EXCLUDED.""Type"", ""Content"" = EXCLUDED.""Content"", ""ClusterId"" = EXCLUDED.""ClusterId"", ""HostId"" = EXCLUDED.""HostId"",
                    ""Timestamp"" = timezone('utc', now())
                RETURNING ""Id"", ""Timestamp""",
                new { item.PublishTime, item.SubscriptionId, item.Title, item.Type, item.Content, item.PostId, item.ClusterId, item.HostId });
            item.Id = row.Id;
            item.Timestamp = row.Timestamp;
        }
        return list;
    }

    /// <summary>
    /// The items of the subscriptions, newest first; with a timestamp only the items stored or
    /// changed after it.
    /// </summary>
    public List<SubscriptionFeed> GetBySubscription(IEnumerable<long> ids, DateTime? timestamp)
    {
        var keys = ids?.Distinct().ToArray() ?? [];
        if (keys.Length == 0) return new List<SubscriptionFeed>(0);
        using var db = GetConnection();
        return db.Query<SubscriptionFeed>(@"SELECT ""Id"", ""PublishTime"", ""SubscriptionId"", ""Title"", ""Type"", ""Content"", ""PostId"", ""ClusterId"", ""HostId"", ""Timestamp""
            FROM public.""SubscriptionFeeds"" WHERE ""SubscriptionId"" = ANY(:ids) AND (CAST(:timestamp AS timestamp) IS NULL OR ""Timestamp"" > :timestamp)
            ORDER BY ""PublishTime"" DESC, ""Id"" DESC", new { ids = keys, timestamp }).ToList();
    }
}
