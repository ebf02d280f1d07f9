/*
 * Appends and reads records of notification failures in the
 * SubscribedEntityEventNotificationErrors table, each tied to a SubscribedEntityEventId and a
 * channel. A new row gets its key from RETURNING, and that key is copied onto the model passed in.
 * Reads share one column list, and each method opens and disposes its own connection.
 */
using Dapper;

using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Dal;

using System.Data;

namespace Storage.Dal.Postgre.Impl.EnititiesEventsSubscription;

public sealed class SubscribedEntityEventNotificationErrorsRepository(IConnectionProvider connectionProvider)
    : RepositoryBase(connectionProvider, ConstsRepositories.StorageServerConnection), ISubscribedEntityEventNotificationErrorsRepository
{

    private const string select = """
            SELECT
                "Id",
                "SubscribedEntityEventId",
                "NotificationChannel",
                "ErrorMessage",
                "CreatedAt"
            FROM public."SubscribedEntityEventNotificationErrors"
            """;

    /// <summary>
    /// Inserts the error and returns the same instance with Id set to the generated key. Any Id
    /// already on the model is ignored because that column is not part of the insert.
    /// </summary>
    public SubscribedEntityEventNotificationErrorsModel AddNotificationError(SubscribedEntityEventNotificationErrorsModel errorModel)
    {
        ArgumentNullException.ThrowIfNull(errorModel);

        using IDbConnection connection = GetConnection();

        string query = """
            INSERT INTO public."SubscribedEntityEventNotificationErrors" (
                "SubscribedEntityEventId",
                "NotificationChannel",
                "ErrorMessage",
                "CreatedAt"
            ) VALUES (
                :SubscribedEntityEventId,
                :NotificationChannel,
                :ErrorMessage,
                :CreatedAt
            )
            RETURNING "Id";
            """;

        // NotificationChannel is sent as an int. CreatedAt comes from the model, not from the
        // database clock.
        long result = connection.ExecuteScalar<long>(query, new
        {
            errorModel.SubscribedEntityEventId,
            NotificationChannel = (int)errorModel.NotificationChannel,
            errorModel.ErrorMessage,
            errorModel.CreatedAt,
        });

        errorModel.Id = result;

        return errorModel;
    }

    public SubscribedEntityEventNotificationErrorsModel? GetNotificationErrorById(long id)
    {
        using IDbConnection connection = GetConnection();

        string query = $"""
            {select}
            WHERE "Id" = :id
            """;

        // Returns null when no error has this Id.
        return connection.QueryFirstOrDefault<SubscribedEntityEventNotificationErrorsModel>(query, new
        {
            id,
        });
    }

    public ICollection<SubscribedEntityEventNotificationErrorsModel> GetNotificationErrorsByEventId(long subscribedEntityEventId)
    {
        using IDbConnection connection = GetConnection();

        // CreatedAt puts the errors in time order, and Id breaks ties between errors stored with
        // the same timestamp.
        string query = $"""
            {select}
            WHERE "SubscribedEntityEventId" = :subscribedEntityEventId
            ORDER BY "CreatedAt", "Id"
            """;

        return [.. connection.Query<SubscribedEntityEventNotificationErrorsModel>(query, new
        {
            subscribedEntityEventId,
        })];
    }

    public ICollection<SubscribedEntityEventNotificationErrorsModel> GetNotificationErrors(int count = 10, int offset = 0)
    {
        using IDbConnection connection = GetConnection();

        // Ordering by Id keeps paging stable; with the default arguments the ten lowest Ids are
        // returned.
        string query = $"""
            {select}
            ORDER BY "Id"
            OFFSET :offset LIMIT :count
            """;

        return [.. connection.Query<SubscribedEntityEventNotificationErrorsModel>(query, new
        {
            count,
            offset,
        })];
    }
}
