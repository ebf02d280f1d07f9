/*
 * Stores notification subscriptions in the EnititiesEventsSubscriptions table and runs a
 * claim-and-release cycle over them. UpsertSubscription creates a row or edits one, and editing
 * leaves the row's Status and HandledAt as they are. A worker calls ClaimDueSubscriptions to take
 * a batch of enabled Open rows, or InProgress rows whose lease has expired, and marks them
 * InProgress with a ClaimedAt time. It later calls ReleaseWindow to set them Open again with a new
 * HandledAt. ResetHandledAt and ResetHandledAtForCustomer change HandledAt alone, which moves rows
 * in the claim order. Each method opens and disposes its own connection.
 */
using Dapper;
using Storage.Server.Contracts.EnititiesEventsSubscription.Enums;
using Storage.Server.Contracts.EnititiesEventsSubscription.Models;
using Storage.Server.Contracts.EnititiesEventsSubscription.Repositories;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.EnititiesEventsSubscription
{
    /// <summary>
    /// Репозиторий подписок на сущности.
    /// </summary>
    public sealed class EnititiesEventsSubscriptionRepository : RepositoryBase, IEnititiesEventsSubscriptionRepository
    {
        /// <summary>
        /// Срок аренды воркером подписок со статусом <see cref="SubscriptionNotificationsWindowStatuses.InProgress"/>: воркер считается упавшим,
        /// если за это время не доставил событие. Подписка вернётся в очередь обработчиков <see cref="ClaimDueSubscriptions"/>.
        /// </summary>
        private const int ClaimLeaseMinutes = 30;

        private const string select = @"
            SELECT
                ""Id"",
                ""IsEnabled"",
                ""OwnerId"",
                ""EnititiesEventsSubscriptionType"",
                ""NotificationChannels"",
                ""NotificationTime"",
                ""NotificationDays"",
                ""MonthlyNotificationPeriod"",
                ""Status"",
                ""HandledAt""
            FROM public.""EnititiesEventsSubscriptions""";

        /// <summary>
        /// Every method gets its connection from the provider under the StorageServerConnection
        /// name passed to the base class.
        /// </summary>
        public EnititiesEventsSubscriptionRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// Runs an UPDATE when Id is positive and an INSERT otherwise. It writes the matched or
        /// generated Id back into the model and returns that same instance.
        /// </summary>
        public EnititiesEventsSubscriptionModel UpsertSubscription(EnititiesEventsSubscriptionModel subscriptionModel)
        {
            // A null model throws before any connection is opened.
            ArgumentNullException.ThrowIfNull(subscriptionModel);

            using var connection = GetConnection();

            // The UPDATE branch does not set Status or HandledAt, so editing a subscription keeps
            // its notification window; only a new row takes them from the model. If no row has the
            // given Id, RETURNING yields no row, Dapper's ExecuteScalar gives default(long), and
            // Id becomes 0.
            var query = subscriptionModel.Id > 0
                ? @"
            UPDATE public.""EnititiesEventsSubscriptions""
            SET
                ""IsEnabled"" = :IsEnabled,
                ""OwnerId"" = :OwnerId,
                ""EnititiesEventsSubscriptionType"" = :EnititiesEventsSubscriptionType,
                ""NotificationChannels"" = :NotificationChannels,
                ""NotificationTime"" = :NotificationTime,
                ""NotificationDays"" = :NotificationDays,
                ""MonthlyNotificationPeriod"" = :MonthlyNotificationPeriod
            WHERE ""Id"" = :Id
            RETURNING ""Id"";"
                : @"
            INSERT INTO public.""EnititiesEventsSubscriptions"" (
                ""IsEnabled"",
                ""OwnerId"",
                ""EnititiesEventsSubscriptionType"",
                ""NotificationChannels"",
                ""NotificationTime"",
                ""NotificationDays"",
                ""MonthlyNotificationPeriod"",
                ""Status"",
                ""HandledAt""
            ) VALUES (
                :IsEnabled,
                :OwnerId,
                :EnititiesEventsSubscriptionType,
                :NotificationChannels,
                :NotificationTime,
                :NotificationDays,
                :MonthlyNotificationPeriod,
                :Status,
                :HandledAt
            )
            RETURNING ""Id"";";

            // Enum properties are cast to int for their integer columns. Status and HandledAt are
            // sent to both branches but are only referenced by the INSERT.
            subscriptionModel.Id = connection.ExecuteScalar<long>(query, new
            {
                subscriptionModel.Id,
                subscriptionModel.IsEnabled,
                subscriptionModel.OwnerId,
                EnititiesEventsSubscriptionType = (int)subscriptionModel.EnititiesEventsSubscriptionType,
                NotificationChannels = (int)subscriptionModel.NotificationChannels,
                subscriptionModel.NotificationTime,
                NotificationDays = (int)subscriptionModel.NotificationDays,
                MonthlyNotificationPeriod = (int)subscriptionModel.MonthlyNotificationPeriod,
                Status = (int)subscriptionModel.Status,
                subscriptionModel.HandledAt
            });

            return subscriptionModel;
        }

        /// <summary>
        /// Returns null when no row has this Id.
        /// </summary>
        public EnititiesEventsSubscriptionModel? GetSubscriptionById(long id)
        {
            using var connection = GetConnection();
            var query = @"
            SELECT
                ""Id"",
                ""IsEnabled"",
                ""OwnerId"",
                ""EnititiesEventsSubscriptionType"",
                ""NotificationChannels"",
                ""NotificationTime"",
                ""NotificationDays"",
                ""MonthlyNotificationPeriod"",
                ""Status"",
                ""HandledAt""
            FROM public.""EnititiesEventsSubscriptions""
            WHERE ""Id"" = :id";

            return connection.QueryFirstOrDefault<EnititiesEventsSubscriptionModel>(query, new { id });
        }

        /// <summary>
        /// Rows come in ascending Id order, and the list is empty when the owner has no
        /// subscriptions.
        /// </summary>
        public ICollection<EnititiesEventsSubscriptionModel> GetSubscriptionsByOwnerId(long ownerId)
        {
            using var connection = GetConnection();
            var query = @"
            SELECT
                ""Id"",
                ""IsEnabled"",
                ""OwnerId"",
                ""EnititiesEventsSubscriptionType"",
                ""NotificationChannels"",
                ""NotificationTime"",
                ""NotificationDays"",
                ""MonthlyNotificationPeriod"",
                ""Status"",
                ""HandledAt""
            FROM public.""EnititiesEventsSubscriptions""
            WHERE ""OwnerId"" = :ownerId
            ORDER BY ""Id""";

            return connection.Query<EnititiesEventsSubscriptionModel>(query, new { ownerId }).ToList();
        }

        /// <summary>
        /// Selects and marks up to batchSize due subscriptions of one type in a single UPDATE ...
        /// RETURNING statement, so choosing and claiming happen in one step.
        /// </summary>
        public ICollection<EnititiesEventsSubscriptionModel> ClaimDueSubscriptions(
            EntitiesEventsSubsctiptionNotificationPeriods type,
            int batchSize)
        {
            // One timestamp serves both as the new ClaimedAt and as the base of the lease cutoff,
            // so the two agree within a call.
            var now = DateTime.UtcNow;
            using var connection = GetConnection();
            // FOR UPDATE SKIP LOCKED lets concurrent workers pass over rows another transaction is
            // claiming, rather than wait or return them twice. HandledAt NULLS FIRST puts
            // never-handled subscriptions first, then the least recently handled. The returned
            // Status is InProgress, the value just written.
            var query = @"
            WITH claimed AS (
                SELECT ""Id""
                FROM public.""EnititiesEventsSubscriptions""
                WHERE ""EnititiesEventsSubscriptionType"" = :type
                  AND ""IsEnabled"" = TRUE
                  AND (""Status"" = :open
                       OR (""Status"" = :inProgress AND ""ClaimedAt"" < :leaseExpiredBefore))
                ORDER BY ""HandledAt""  NULLS FIRST
                LIMIT :batchSize
                FOR UPDATE SKIP LOCKED
            )
            UPDATE public.""EnititiesEventsSubscriptions"" AS target
            SET ""Status"" = :inProgress, ""ClaimedAt"" = :now
            FROM claimed
            WHERE target.""Id"" = claimed.""Id""
            RETURNING
                target.""Id"",
                target.""IsEnabled"",
                target.""OwnerId"",
                target.""EnititiesEventsSubscriptionType"",
                target.""NotificationChannels"",
                target.""NotificationTime"",
                target.""NotificationDays"",
                target.""MonthlyNotificationPeriod"",
                target.""Status"",
                target.""HandledAt"";";

            return connection.Query<EnititiesEventsSubscriptionModel>(query, new
            {
                type = (int)type,
                batchSize,
                now,
                leaseExpiredBefore = now.AddMinutes(-ClaimLeaseMinutes),
                inProgress = (int)SubscriptionNotificationsWindowStatuses.InProgress,
                open = (int)SubscriptionNotificationsWindowStatuses.Open
            }).ToList();
        }

        /// <summary>
        /// Ends a claim by setting the row Open, storing handledAt as its new window mark and
        /// clearing ClaimedAt. It matches on Id alone and does not check the current Status. A
        /// later handledAt moves the row behind others in the NULLS FIRST claim order.
        /// </summary>
        public void ReleaseWindow(long subscriptionId, DateTime handledAt)
        {
            using var connection = GetConnection();
            var query = @"
            UPDATE public.""EnititiesEventsSubscriptions""
            SET ""Status"" = :open, ""HandledAt"" = :handledAt, ""ClaimedAt"" = NULL
            WHERE ""Id"" = :subscriptionId;";

            connection.Execute(query, new
            {
                subscriptionId,
                handledAt,
                open = (int)SubscriptionNotificationsWindowStatuses.Open
            });
        }

        /// <summary>
        /// Changes only HandledAt, so a claimed row stays InProgress with its ClaimedAt. A missing
        /// Id updates nothing and raises no error.
        /// </summary>
        public void ResetHandledAt(long subscriptionId, DateTime handledAt)
        {
            using var connection = GetConnection();
            var query = @"
            UPDATE public.""EnititiesEventsSubscriptions""
            SET ""HandledAt"" = :handledAt
            WHERE ""Id"" = :subscriptionId;";

            connection.Execute(query, new { subscriptionId, handledAt });
        }

        /// <summary>
        /// Sets HandledAt on every subscription owned by a user of this customer, found through a
        /// subquery on Users. It returns the number of rows updated, which is 0 when the customer
        /// has no users or they own no subscriptions.
        /// </summary>
        public int ResetHandledAtForCustomer(int customerId, DateTime handledAt)
        {
            using var connection = GetConnection();
            var query = @"
            UPDATE public.""EnititiesEventsSubscriptions""
            SET ""HandledAt"" = :handledAt
            WHERE ""OwnerId"" IN (
                SELECT u.""Id""
                FROM public.""Users"" u
                WHERE u.""CustomerId"" = :customerId);";

            return connection.Execute(query, new { customerId, handledAt });
        }
    }
}
