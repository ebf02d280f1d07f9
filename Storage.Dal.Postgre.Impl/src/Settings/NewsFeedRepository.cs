/*
 * Reads a customer's news feeds and a user's subscriptions and read dates from PostgreSQL through
 * Dapper, and writes subscription and read-date changes. Every query selects the shared Columns
 * list under the alias nf, and the user-specific queries add ReadDate through a left join. GetAll
 * and GetSubscriptions load a flat list ordered by Order, key it by Id and pass it to FillResult,
 * which builds the owner tree and filters by type through CheckType. Methods that query open their
 * own connection and dispose it before returning.
 */
using System.Data;
using Dapper;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Settings;
using Storage.Server.Dal.Settings.Entities;

namespace Storage.Dal.Postgre.Impl.Settings;

/// <summary>
/// News feeds (topics) of a customer and the users' subscriptions and read dates, after the SQL
/// Server repository (011). Feeds nest under their owner feed.
/// </summary>
public sealed class NewsFeedRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), INewsFeedRepository
{
    /// <summary>
    /// The alias nf is fixed here, so every query that uses Columns must name NewsFeeds as nf.
    /// </summary>
    private const string Columns = @"nf.""Id"", nf.""CustomerId"", nf.""OwnerId"", nf.""Type"", nf.""Title"", nf.""Description"", nf.""ExternalId"", nf.""Json"", nf.""ImageUrl"", nf.""Timestamp"", nf.""HideOnTopicSelection""";

    public NewsFeed Get(long id)
    {
        using var connection = GetConnection();
        // Gives the default value when no feed has this id.
        return connection.QueryFirstOrDefault<NewsFeed>($@"SELECT {Columns} FROM public.""NewsFeeds"" nf WHERE nf.""Id"" = :id", new { id });
    }

    public List<NewsFeed> GetAll(NewsFeedType type, int customerId)
    {
        using var connection = GetConnection();
        // ToDictionary throws if two rows share an Id. Keying by Id lets FillResult find each
        // feed's owner with one lookup.
        var dictionary = connection.Query<NewsFeed>($@"SELECT {Columns} FROM public.""NewsFeeds"" nf WHERE nf.""CustomerId"" = :customerId ORDER BY nf.""Order""", new { customerId })
            .ToDictionary(x => x.Id);
        return FillResult(type, dictionary);
    }

    public IEnumerable<NewsFeed> CustomerNewsFeeds(int customerId)
    {
        using var connection = GetConnection();
        // Unlike GetAll, this applies no ordering, type filter or nesting, so the feeds come back
        // flat.
        return connection.Query<NewsFeed>($@"SELECT {Columns} FROM public.""NewsFeeds"" nf WHERE nf.""CustomerId"" = :customerId", new { customerId }).ToList();
    }

    /// <summary>
    /// A feed whose owner is in the list is nested under it, unless only the child has the
    /// requested type; roots are kept when their type matches.
    /// </summary>
    private static List<NewsFeed> FillResult(NewsFeedType type, Dictionary<long, NewsFeed> dictionary)
    {
        var result = new List<NewsFeed>();
        foreach (var newsFeed in dictionary.Values)
        {
            // Nesting changes the loaded objects. A child is added to its parent's Nested list
            // whether or not the parent is kept, so a child under a parent that fails the type
            // check is dropped with it. An owner id missing from the dictionary makes the feed a
            // root. Example for type B: a type A parent with a type B child puts the child at the
            // top level and drops the parent, while a type A child under a type B parent is
            // nested.
            if (newsFeed.OwnerId.HasValue && dictionary.TryGetValue(newsFeed.OwnerId.Value, out var parent))
            {
                if (parent.Type != type && newsFeed.Type == type)
                {
                    result.Add(newsFeed);
                }
                else
                {
                    parent.Nested ??= new List<NewsFeed>();
                    parent.Nested.Add(newsFeed);
                }
            }
            else if (CheckType(newsFeed, type))
            {
                result.Add(newsFeed);
            }
        }
        return result;
    }

    private static bool CheckType(NewsFeed newsFeed, NewsFeedType type)
    {
        // When All is requested, HasFlag accepts a feed whose type bits all lie within All. Any
        // other requested type needs an exact match.
        return type == newsFeed.Type || (type == NewsFeedType.All && type.HasFlag(newsFeed.Type));
    }

    public List<NewsFeed> GetSubscriptions(NewsFeedType type, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        using var connection = GetConnection();
        // The inner join keeps only feeds the user subscribed to, so FillResult nests only among
        // those. ReadDate is null where the user has no read row.
        var dictionary = connection.Query<NewsFeed>($@"SELECT {Columns}, nfr.""ReadDate"" FROM public.""NewsFeeds"" nf
            INNER JOIN public.""NewsFeedUserRelations"" nfur ON nfur.""UserId"" = :userId AND nfur.""NewsFeedId"" = nf.""Id""
            LEFT JOIN public.""NewsFeedReads"" nfr ON nfr.""UserId"" = :userId AND nfr.""NewsFeedId"" = nf.""Id""
            WHERE nf.""CustomerId"" = :customerId ORDER BY nf.""Order""", new { userId = user.Id, customerId = user.CustomerId })
            .ToDictionary(x => x.Id);
        return FillResult(type, dictionary);
    }

    /// <summary>
    /// The user's subscriptions; the All type matches any feed type bit.
    /// </summary>
    public List<NewsFeed> GetUserSubscriptions(int userId, NewsFeedType? type)
    {
        var query = $@"SELECT {Columns}, nfr.""ReadDate"" FROM public.""NewsFeedUserRelations"" nfur
            INNER JOIN public.""NewsFeeds"" nf ON nf.""Id"" = nfur.""NewsFeedId""
            LEFT JOIN public.""NewsFeedReads"" nfr ON nfr.""UserId"" = :userId AND nfr.""NewsFeedId"" = nfur.""NewsFeedId""
            WHERE nfur.""UserId"" = :userId";
        // A null type adds no type filter. There is no customer condition and no nesting here, so
        // the result is flat.
        if (type is not null)
        {
            query += type == NewsFeedType.All ? @" AND (nf.""Type"" & :type) <> 0" : @" AND nf.""Type"" = :type";
        }
        query += @" ORDER BY nf.""Order""";
        using var connection = GetConnection();
        return connection.Query<NewsFeed>(query, new { userId, type = (int?)type }).ToList();
    }

    /// <summary>
    /// Adds (with an empty JSON object) or drops the user's subscription to each feed; an existing
    /// subscription is left as it is.
    /// </summary>
    public void Link(long userId, List<NewsFeedChange> changes)
    {
        if (changes == null) return;
        using var connection = GetConnection();
        // Each change runs as its own statement with no transaction, so a failure partway keeps
        // the earlier changes. Change types other than Add and Delete match no case and are
        // skipped.
        foreach (var change in changes)
        {
            switch (change.Type)
            {
                case ChangeType.Add:
                    connection.Execute(@"INSERT INTO public.""NewsFeedUserRelations"" (""UserId"", ""NewsFeedId"", ""Json"")
                        SELECT :userId, :newsFeedId, :json WHERE NOT EXISTS (SELECT 1 FROM public.""NewsFeedUserRelations"" WHERE ""UserId"" = :userId AND ""NewsFeedId"" = :newsFeedId)",
                        new { userId, newsFeedId = change.Id, json = "{}" });
                    break;
                case ChangeType.Delete:
                    connection.Execute(@"DELETE FROM public.""NewsFeedUserRelations"" WHERE ""UserId"" = :userId AND ""NewsFeedId"" = :newsFeedId",
                        new { userId, newsFeedId = change.Id });
                    break;
            }
        }
    }

    public List<NewsFeed> Find(List<long> ids, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (ids == null || ids.Count == 0) return new List<NewsFeed>(0);
        using var connection = GetConnection();
        // ReadDate joins through the subscription row, so a feed the user has not subscribed to is
        // still returned, but with a null ReadDate. Ids that belong to another customer are left
        // out.
        return connection.Query<NewsFeed>($@"SELECT {Columns}, nfr.""ReadDate"" FROM public.""NewsFeeds"" nf
            LEFT JOIN public.""NewsFeedUserRelations"" nfur ON nfur.""UserId"" = :userId AND nfur.""NewsFeedId"" = nf.""Id""
            LEFT JOIN public.""NewsFeedReads"" nfr ON nfr.""UserId"" = :userId AND nfr.""NewsFeedId"" = nfur.""NewsFeedId""
            WHERE nf.""CustomerId"" = :customerId AND nf.""Id"" = ANY(:ids)", new { customerId = user.CustomerId, userId = user.Id, ids = ids.ToArray() }).ToList();
    }

    /// <summary>
    /// Sets the user's read date of each topic (now when none is given), adding the row when missing.
    /// </summary>
    public void MarkAsRead(List<int> ids, User user, DateTime? readDate)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (ids == null || ids.Count == 0) return;
        using var connection = GetConnection();
        // All ids go into one statement through unnest, widened to long for the array. ON CONFLICT
        // needs a unique constraint or index on UserId and NewsFeedId. A repeated id in one call
        // makes PostgreSQL reject the statement, because one row would be updated twice. The
        // default time comes from the application clock in UTC.
        connection.Execute(@"INSERT INTO public.""NewsFeedReads"" (""UserId"", ""NewsFeedId"", ""ReadDate"")
            SELECT :userId, id, :readDate FROM unnest(:ids) AS id
            ON CONFLICT (""UserId"", ""NewsFeedId"") DO UPDATE SET ""ReadDate"" = EXCLUDED.""ReadDate""",
            new { userId = user.Id, readDate = readDate ?? DateTime.UtcNow, ids = ids.Select(x => (long)x).ToArray() });
    }
}
