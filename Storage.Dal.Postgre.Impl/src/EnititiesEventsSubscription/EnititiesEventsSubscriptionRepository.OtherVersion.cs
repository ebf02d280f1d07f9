/*
 * Reads and writes rows of the EnititiesEventsSubscriptions table through Dapper. Each method
 * opens its own connection from the base class and disposes it when the method returns.
 * UpsertSubscription picks an UPDATE or an INSERT from the model's Id, and both statements return
 * the row key, which is written back into the same model instance. The two readers share one
 * column list and differ only in their WHERE and ORDER BY clauses. Enum fields are sent as
 * integers and mapped back to the model by Dapper on read.
 */
using Dapper;

using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Dal;

using System.Data;

namespace Storage.Dal.Postgre.Impl.EnititiesEventsSubscription;

public sealed class EnititiesEventsSubscriptionRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), IEnititiesEventsSubscriptionRepository
{

    /// <summary>
    /// Shared column list that both readers append their filter to; a column missing here is not
    /// filled on the model returned by GetSubscriptionById or GetSubscriptionsByOwnerId.
    /// </summary>
    private const string select = """
            SELECT
                "Id",
                "IsEnabled",
                "OwnerId",
                "EventType",
                "EnititiesEventsSubscriptionType",
                "NotificationChannels",
                "NotificationTime",
                "NotificationDays",
                "MonthlyNotificationPeriod",
                "Status",
                "HandledAt"
            FROM public."EnititiesEventsSubscriptions"
            """;

    /// <summary>
    /// Saves the model and returns the same instance with its Id taken from the database. For
    /// example, a model with Id 0 is inserted and receives the new key, while a model with Id 42
    /// updates row 42 and keeps 42.
    /// </summary>
    public EnititiesEventsSubscriptionModel UpsertSubscription(EnititiesEventsSubscriptionModel subscriptionModel)
    {
        ArgumentNullException.ThrowIfNull(subscriptionModel);

        using IDbConnection connection = GetConnection();

        // Any positive Id selects UPDATE. Zero or a negative Id selects INSERT, which leaves Id
        // out of the column list so the database supplies it.
        string query = subscriptionModel.Id > 0
            ? """
            UPDATE public."EnititiesEventsSubscriptions"
            SET
                "IsEnabled" = :IsEnabled,
                "OwnerId" = :OwnerId,
                "EventType" = :EventType,
                "EnititiesEventsSubscriptionType" = :EnititiesEventsSubscriptionType,
                "NotificationChannels" = :NotificationChannels,
                "NotificationTime" = :NotificationTime,
                "NotificationDays" = :NotificationDays,
                "MonthlyNotificationPeriod" = :MonthlyNotificationPeriod,
                "Status" = :Status,
                "HandledAt" = :HandledAt
            WHERE "Id" = :Id
            RETURNING "Id";
            """
            : """
            INSERT INTO public."EnititiesEventsSubscriptions" (
                "IsEnabled",
                "OwnerId",
                "EventType",
                "EnititiesEventsSubscriptionType",
                "NotificationChannels",
                "NotificationTime",
                "NotificationDays",
                "MonthlyNotificationPeriod",
                "Status",
                "HandledAt"
            ) VALUES (
                :IsEnabled,
                :OwnerId,
                :EventType,
                :EnititiesEventsSubscriptionType,
                :NotificationChannels,
                :NotificationTime,
                :NotificationDays,
                :MonthlyNotificationPeriod,
                :Status,
                :HandledAt
            )
            RETURNING "Id";
            """;

        // Enum fields are cast to int before sending. If the UPDATE matches no row, RETURNING
        // yields nothing and Dapper's ExecuteScalar<long> gives the default value 0.
        long result = connection.ExecuteScalar<long>(query, new
        {
            subscriptionModel.Id,
            subscriptionModel.IsEnabled,
            subscriptionModel.OwnerId,
            subscriptionModel.EventType,
            EnititiesEventsSubscriptionType = (int)subscriptionModel.EnititiesEventsSubscriptionType,
            NotificationChannels = (int)subscriptionModel.NotificationChannels,
            subscriptionModel.NotificationTime,
            NotificationDays = (int)subscriptionModel.NotificationDays,
            MonthlyNotificationPeriod = (int)subscriptionModel.MonthlyNotificationPeriod,
            Status = (int)subscriptionModel.Status,
            subscriptionModel.HandledAt,
        });

        // The Id is overwritten every time, so updating a row that does not exist leaves the model
        // with Id 0.
        subscriptionModel.Id = result;

        return subscriptionModel;
    }

    public EnititiesEventsSubscriptionModel? GetSubscriptionById(long id)
    {
        using IDbConnection connection = GetConnection();

        string query = $"""
            {select}
            WHERE "Id" = :id
            """;

        // Returns null when no row has this Id.
        return connection.QueryFirstOrDefault<EnititiesEventsSubscriptionModel>(query, new
        {
            id,
        });
    }

    public ICollection<EnititiesEventsSubscriptionModel> GetSubscriptionsByOwnerId(long ownerId)
    {
        using IDbConnection connection = GetConnection();

        string query = $"""
            {select}
            WHERE "OwnerId" = :ownerId
            ORDER BY "Id"
            """;

        // Rows are ordered by Id so callers see a stable order; an owner with no subscriptions
        // yields an empty collection.
        return [.. connection.Query<EnititiesEventsSubscriptionModel>(query, new
        {
            ownerId,
        })];
    }
}
