using Dapper;
using Storage.Server.Contracts.Chat.Entities;
using Storage.Server.Contracts.Chat.Repositories;
using Storage.Server.Contracts.Chat.V2;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Chats;

/// <summary>
/// The subscription channels (sql/009_chat_pins_subscriptions.sql); a deleted one keeps its row with
/// Type = SubscriptionTypeEnum.Deleted. A user's subscriptions are the enabled rows of "UserSubscriptions".
/// </summary>
public sealed class SubscriptionRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), ISubscriptionRepository
{
    private const string Select = @"SELECT s.""Id"", s.""Name"", s.""Description"", s.""Type"", s.""ExternalId"", s.""Timestamp"" FROM public.""Subscriptions"" s ";

    /// <summary>
    /// Adds each item without an id and updates the others; every item gets the id and timestamp of its row.
    /// </summary>
    public void Save(IEnumerable<Subscription> items)
    {
        using var db = GetConnection();
        foreach (var item in items ?? [])
        {
            var row = item.Id == 0
                ? db.QuerySingle<(long Id, DateTime Timestamp)>(@"INSERT INTO public.""Subscriptions"" (""Name"", ""Description"", ""Type"", ""ExternalId"")
                    VALUES (:Name, :Description, :Type, :ExternalId) RETURNING ""Id"", ""Timestamp""",
                    new { item.Name, item.Description, item.Type, item.ExternalId })
                : db.QuerySingle<(long Id, DateTime Timestamp)>(@"UPDATE public.""Subscriptions"" SET ""Name"" = :Name, ""Description"" = :Description,
                    ""Type"" = :Type, ""ExternalId"" = :ExternalId, ""Timestamp"" = timezone('utc', now())
                    WHERE ""Id"" = :Id RETURNING ""Id"", ""Timestamp""",
                    new { item.Id, item.Name, item.Description, item.Type, item.ExternalId });
            item.Id = row.Id;
            item.Timestamp = row.Timestamp;
        }
    }

    public Subscription Get(long id)
    {
        using var db = GetConnection();
        return db.QueryFirstOrDefault<Subscription>(Select + @"WHERE s.""Id"" = :id", new { id });
    }

    public List<Subscription> GetAll()
    {
        using var db = GetConnection();
        return db.Query<Subscription>(Select + @"ORDER BY s.""Id""").ToList();
    }

    /// <summary>
    /// The subscriptions the user has switched on, deleted ones left out.
    /// </summary>
    public List<Subscription> GetByUser(long userId)
    {
        using var db = GetConnection();
        return db.Query<Subscription>(Select + @"JOIN public.""UserSubscriptions"" us ON us.""SubscriptionId"" = s.""Id""
            WHERE us.""UserId"" = :userId AND us.""IsEnabled"" AND s.""Type"" <> :deleted ORDER BY s.""Id""",
            new { userId, deleted = (int)SubscriptionTypeEnum.Deleted }).ToList();
    }

    /// <summary>
    /// The subscriptions the user could still take: not deleted and not switched on by the user.
    /// </summary>
    public List<Subscription> GetNew(long userId)
    {
        using var db = GetConnection();
        return db.Query<Subscription>(Select + @"WHERE s.""Type"" <> :deleted AND NOT EXISTS (SELECT 1 FROM public.""UserSubscriptions"" us
            WHERE us.""SubscriptionId"" = s.""Id"" AND us.""UserId"" = :userId AND us.""IsEnabled"") ORDER BY s.""Id""",
            new { userId, deleted = (int)SubscriptionTypeEnum.Deleted }).ToList();
    }

    /// <summary>
    /// Marks the subscription deleted (Type -1); its row and feed stay.
    /// </summary>
    public void Delete(long id)
    {
        using var db = GetConnection();
        db.Execute(@"UPDATE public.""Subscriptions"" SET ""Type"" = :deleted, ""Timestamp"" = timezone('utc', now()) WHERE ""Id"" = :id",
            new { id, deleted = (int)SubscriptionTypeEnum.Deleted });
    }
}
