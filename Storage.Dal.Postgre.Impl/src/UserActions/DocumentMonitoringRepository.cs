/*
 * Stores document monitoring sessions and collaboration participants in PostgreSQL through Dapper,
 * and each method opens its own connection from the base class. A session row is keyed by callback
 * key and participant key while its edit is unsaved. SaveOpen creates or refreshes that row,
 * SetLastVersion records a version on it, GetPendingEdits lists rows that have a version, and
 * MarkEditSaved closes them, so a later open of the same pair inserts a new row. GetEditedSessions
 * reads closed rows, and the remaining methods read, fill and delete collaboration user actions
 * and their participant rows.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Storage.Server.Contracts.Helpers;
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;

namespace Storage.Dal.Postgre.Impl.UserActions
{
    public sealed class DocumentMonitoringRepository : RepositoryBase, IDocumentMonitoringRepository
    {
        public DocumentMonitoringRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerUserActions)
        {
        }


        public void SaveOpen(DocumentMonitoringSession session)
        {
            using (var connection = GetConnection())
            {
                // The conflict target is limited to rows with EditSaved false, so reopening an
                // unsaved pair overwrites its session details and clears LastVersionId, while
                // DocumentId and UserId keep their first values. RETURNING yields the Id for both
                // the insert and the update, and that Id is written back onto the passed session.
                session.Id = connection.ExecuteScalar<long>("INSERT INTO public.\"DocumentMonitoringSessions\" (\"CallbackKey\", \"ParticipantKey\", \"MonitoringSessionId\", \"DocumentId\", \"UserId\", \"LinkId\", \"CustomerId\", \"UserName\", \"OrganizationName\", \"DocumentName\", \"DocumentPath\", \"OpenedAt\") VALUES (:CallbackKey, :ParticipantKey, :MonitoringSessionId, :DocumentId, :UserId, :LinkId, :CustomerId, :UserName, :OrganizationName, :DocumentName, :DocumentPath, :OpenedAt) ON CONFLICT (\"CallbackKey\", \"ParticipantKey\") WHERE \"EditSaved\" = false DO UPDATE SET \"MonitoringSessionId\" = EXCLUDED.\"MonitoringSessionId\", \"OpenedAt\" = EXCLUDED.\"OpenedAt\", \"UserName\" = EXCLUDED.\"UserName\", \"OrganizationName\" = EXCLUDED.\"OrganizationName\", \"DocumentName\" = EXCLUDED.\"DocumentName\", \"DocumentPath\" = EXCLUDED.\"DocumentPath\", \"CustomerId\" = EXCLUDED.\"CustomerId\", \"LinkId\" = EXCLUDED.\"LinkId\", \"LastVersionId\" = NULL RETURNING \"Id\";", session);
            }
        }


        public bool SetLastVersion(string callbackKey, string participantKey, long versionId)
        {
            const string sql = "UPDATE public.\"DocumentMonitoringSessions\" SET \"LastVersionId\" = :versionId WHERE \"CallbackKey\" = :callbackKey AND \"ParticipantKey\" = :participantKey AND \"EditSaved\" = false";
            const string sqlExists = "SELECT 1 FROM public.\"DocumentMonitoringSessions\" WHERE \"CallbackKey\" = :callbackKey AND \"ParticipantKey\" = :participantKey AND \"EditSaved\" = true LIMIT 1";

            using (var connection = GetConnection())
            {
                // An open row taking the version gives true. Otherwise a saved row for the pair
                // still gives true, so false means there is no row for the pair at all.
                if (connection.Execute(sql, new { callbackKey, participantKey, versionId }) > 0)
                    return true;
                var exists = connection.ExecuteScalar<int?>(sqlExists, new { callbackKey, participantKey });
                return exists.HasValue;
            }
        }


        public List<DocumentMonitoringSession> GetPendingEdits(string callbackKey)
        {
            // Only open sessions that have received at least one version are pending, and sessions
            // opened but never versioned are skipped.
            const string sql = "SELECT \"Id\", \"CallbackKey\", \"ParticipantKey\", \"MonitoringSessionId\", \"DocumentId\", \"UserId\", \"LinkId\", \"CustomerId\", \"UserName\", \"OrganizationName\", \"DocumentName\", \"DocumentPath\", \"OpenedAt\", \"LastVersionId\", \"EditSaved\", \"EditAt\" FROM public.\"DocumentMonitoringSessions\" WHERE \"CallbackKey\" = :callbackKey AND \"EditSaved\" = false AND \"LastVersionId\" IS NOT NULL";

            using (var connection = GetConnection())
                return connection.Query<DocumentMonitoringSession>(sql, new { callbackKey }).ToList();
        }


        public void MarkEditSaved(IReadOnlyCollection<long> ids, DateTime editAt)
        {
            // Null or empty input returns without a query, because an empty IN list would be
            // invalid SQL.
            if (ids == null || !ids.FastAny()) return;
            // Ids are formatted with the invariant culture and placed directly into the IN list.
            // The EditSaved = false guard leaves EditAt unchanged on rows that are already saved.
            var idList = ids.ToInJoin(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture));
            var sql = string.Format("UPDATE public.\"DocumentMonitoringSessions\" SET \"EditSaved\" = true, \"EditAt\" = :editAt WHERE \"Id\" IN ({0}) AND \"EditSaved\" = false", idList);

            using (var connection = GetConnection())
                connection.Execute(sql, new { editAt });
        }


        public List<DocumentMonitoringSession> GetEditedSessions(long documentId, DateTime? rangeStart, DateTime? rangeEnd)
        {
            var sql = "SELECT \"ParticipantKey\", \"UserId\", \"UserName\", \"OpenedAt\", \"EditAt\", \"CustomerId\", \"OrganizationName\", \"DocumentName\", \"DocumentPath\" FROM public.\"DocumentMonitoringSessions\" WHERE \"DocumentId\" = :documentId AND \"EditSaved\" = true";
            // The filter applies only when both bounds are given, and one bound alone is ignored.
            // It selects sessions overlapping the window: for 10:00–11:00, a session opened at
            // 09:30 and saved at 10:15 is included, but one saved at 09:50 is not.
            if (rangeStart != null && rangeEnd != null)
            {
                sql += " AND \"EditAt\" > :rangeStart AND \"OpenedAt\" < :rangeEnd";
            }

            using (var connection = GetConnection())
                return connection.Query<DocumentMonitoringSession>(sql, new { documentId, rangeStart, rangeEnd }).ToList();
        }


        public List<string> GetCollaborationEventKeys(long documentId)
        {
            // Enum values are inlined as integer literals, and only non-additional actions that
            // have an event key are returned.
            var sql =
                "SELECT \"EventKey\" FROM public.\"UserActions\" "
                + "WHERE \"EntityId\" = :documentId AND \"EntityType\" = " + (int)Server.Contracts.EntityTypes.Document + " AND \"Type\" = " + (int)Server.Dal.UserActions.Entities.UserActionType.DocumentCollaboration + " "
                + "AND \"IsAdditional\" = false AND \"EventKey\" IS NOT NULL";

            using (var connection = GetConnection())
                return connection.Query<string>(sql, new { documentId }).ToList();
        }


        public void SaveParticipants(long actionId, IReadOnlyCollection<long> userIds)
        {
            // Non-positive ids are dropped and duplicates removed, and an action id of zero or
            // less skips the insert. For example, action 7 with users [3, 3, 5, 0] builds "(7, 3),
            // (7, 5)". ON CONFLICT DO NOTHING makes repeating existing pairs harmless.
            var distinctIds = userIds?.Where(x => x > 0).Distinct().ToList();
            if (actionId <= 0 || distinctIds == null || !distinctIds.FastAny()) return;

            var values = string.Join(", ", distinctIds.Select(x => $"({actionId.ToString(System.Globalization.CultureInfo.InvariantCulture)}, {x.ToString(System.Globalization.CultureInfo.InvariantCulture)})"));
            var sql = "INSERT INTO public.\"DocumentCollaborationParticipants\" (\"ActionId\", \"UserId\") VALUES " + values + " ON CONFLICT (\"ActionId\", \"UserId\") DO NOTHING";

            using (var connection = GetConnection())
                connection.Execute(sql);
        }


        public void DeleteByEventKeys(IReadOnlyCollection<string> eventKeys)
        {
            if (eventKeys == null || !eventKeys.FastAny()) return;

            // Participants and descriptions are deleted before the actions because their
            // subqueries look up action ids that the last statement removes. The keys are passed
            // as an array so they bind to ANY.
            using (var connection = GetConnection())
                connection.Execute("DELETE FROM public.\"DocumentCollaborationParticipants\" WHERE \"ActionId\" IN (SELECT \"Id\" FROM public.\"UserActions\" WHERE \"EventKey\" = ANY(:eventKeys)); DELETE FROM public.\"UserActionDescriptions\" WHERE \"ActionId\" IN (SELECT \"Id\" FROM public.\"UserActions\" WHERE \"EventKey\" = ANY(:eventKeys)); DELETE FROM public.\"UserActions\" WHERE \"EventKey\" = ANY(:eventKeys);", new { eventKeys = eventKeys.ToArray() });
        }
    }
}
