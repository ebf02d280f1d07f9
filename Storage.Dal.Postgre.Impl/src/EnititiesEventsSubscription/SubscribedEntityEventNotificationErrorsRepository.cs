/*
 * Stores and reads the errors recorded in SubscribedEntityEventNotificationErrors, each tied to a
 * subscribed entity event and a notification channel. AddNotificationError inserts a row and
 * writes its generated Id back into the model. The other methods read errors by Id, by event id,
 * or one page at a time, and none of them change rows. Each method opens and disposes its own
 * connection.
 */
using Dapper;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.EnititiesEventsSubscription
{
    /// <summary>
    /// Репозиторий ошибок уведомлений в подписанных сущностях.
    /// </summary>
    public sealed class SubscribedEntityEventNotificationErrorsRepository :
        RepositoryBase,
        ISubscribedEntityEventNotificationErrorsRepository
    {
        private const string select = @"
            SELECT
                ""Id"",
                ""SubscribedEntityEventId"",
                ""NotificationChannel"",
                ""ErrorMessage"",
                ""CreatedAt""
            FROM public.""SubscribedEntityEventNotificationErrors""";

        public SubscribedEntityEventNotificationErrorsRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// Inserts the error with NotificationChannel cast to int for its column, then assigns the
        /// generated Id to the given model and returns it.
        /// </summary>
        public SubscribedEntityEventNotificationErrorsModel AddNotificationError(
            SubscribedEntityEventNotificationErrorsModel errorModel)
        {
            // A null model throws before any connection is opened.
            ArgumentNullException.ThrowIfNull(errorModel);

            using var connection = GetConnection();
            var query = @"
            INSERT INTO public.""SubscribedEntityEventNotificationErrors"" (
                ""SubscribedEntityEventId"",
                ""NotificationChannel"",
                ""ErrorMessage"",
                ""CreatedAt""
            ) VALUES (
                :SubscribedEntityEventId,
                :NotificationChannel,
                :ErrorMessage,
                :CreatedAt
            )
            RETURNING ""Id"";";

            errorModel.Id = connection.ExecuteScalar<long>(query, new
            {
                errorModel.SubscribedEntityEventId,
                NotificationChannel = (int)errorModel.NotificationChannel,
                errorModel.ErrorMessage,
                errorModel.CreatedAt
            });

            return errorModel;
        }

        /// <summary>
        /// Returns null when no row has this Id.
        /// </summary>
        public SubscribedEntityEventNotificationErrorsModel? GetNotificationErrorById(long id)
        {
            using var connection = GetConnection();
            var query = @"
            SELECT
                ""Id"",
                ""SubscribedEntityEventId"",
                ""NotificationChannel"",
                ""ErrorMessage"",
                ""CreatedAt""
            FROM public.""SubscribedEntityEventNotificationErrors""
            WHERE ""Id"" = :id";

            return connection.QueryFirstOrDefault<SubscribedEntityEventNotificationErrorsModel>(query, new { id });
        }

        /// <summary>
        /// Ordered by CreatedAt, with ascending Id breaking ties between errors recorded at the
        /// same time. The list is empty when the event has no errors.
        /// </summary>
        public ICollection<SubscribedEntityEventNotificationErrorsModel> GetNotificationErrorsByEventId(
            long subscribedEntityEventId)
        {
            using var connection = GetConnection();
            var query = @"
            SELECT
                ""Id"",
                ""SubscribedEntityEventId"",
                ""NotificationChannel"",
                ""ErrorMessage"",
                ""CreatedAt""
            FROM public.""SubscribedEntityEventNotificationErrors""
            WHERE ""SubscribedEntityEventId"" = :subscribedEntityEventId
            ORDER BY ""CreatedAt"", ""Id""";

            return connection.Query<SubscribedEntityEventNotificationErrorsModel>(query,
                new { subscribedEntityEventId }).ToList();
        }

        /// <summary>
        /// Pages by ascending Id. With the defaults it returns the first 10 rows, and count 10 with
        /// offset 10 returns rows 11 to 20.
        /// </summary>
        public ICollection<SubscribedEntityEventNotificationErrorsModel> GetNotificationErrors(
            int count = 10,
            int offset = 0)
        {
            using var connection = GetConnection();
            var query = @"
            SELECT
                ""Id"",
                ""SubscribedEntityEventId"",
                ""NotificationChannel"",
                ""ErrorMessage"",
                ""CreatedAt""
            FROM public.""SubscribedEntityEventNotificationErrors""
            ORDER BY ""Id""
            OFFSET :offset LIMIT :count";

            return connection.Query<SubscribedEntityEventNotificationErrorsModel>(query, new
            {
                count,
                offset
            }).ToList();
        }
    }
}
