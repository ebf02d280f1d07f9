using Dapper;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Chats;

/// <summary>
/// The users' memberships in subscriptions: one row per user and subscription, switched off by
/// IsEnabled rather than deleted.
/// </summary>
public sealed class UserSubscriptionRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IUserSubscriptionRepository
{
    /// <summary>
    /// Adds each membership, or sets IsEnabled of the one stored for the same user and
    /// subscription; every item gets the id and timestamp of its row.
    /// </summary>
    public List<UserSubscription> Save(List<UserSubscription> items)
    {
        if (items == null) return null;
        using var db = GetConnection();
        foreach (var item in items)
        {
            var row = db.QuerySingle<(long Id, DateTime Timestamp)>(@"INSERT INTO public.""UserSubscriptions"" (""UserId"", ""SubscriptionId"", ""IsEnabled"")
                VALUES (:UserId, :SubscriptionId, :IsEnabled)
                ON CONFLICT (""UserId"", ""SubscriptionId"") DO UPDATE SET ""IsEnabled"" = EXCLUDED.""IsEnabled"", ""Timestamp"" = timezone('utc', now())
                RETURNING ""Id"", ""Timestamp""", new { item.UserId, item.SubscriptionId, item.IsEnabled });
            item.Id = row.Id;
            item.Timestamp = row.Timestamp;
        }
        return items;
    }

    /// <summary>
    /// The user's enabled subscriptions.
    /// </summary>
    public List<UserSubscription> GetByUserId(long userId)
    {
        using var db = GetConnection();
        return db.Query<UserSubscription>(@"SELECT ""Id"", ""UserId"", ""SubscriptionId"", ""IsEnabled"", ""Timestamp"" FROM public.""UserSubscriptions""
            WHERE ""UserId"" = :userId AND ""IsEnabled"" ORDER BY ""Id""", new { userId }).ToList();
    }
}
