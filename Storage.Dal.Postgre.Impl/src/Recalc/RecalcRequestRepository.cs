/*
 * Tracks pending recalculation requests per entity type and id. A single upsert decides whether a
 * caller should start a recalculation, and a delete clears the request once it is done.
 */
using Dapper;
using Storage.Server.Dal;

namespace Storage.Dal.Postgre.Impl.Recalc
{
	public sealed class RecalcRequestRepository: RepositoryBase, Storage.Server.Dal.Recalc.IRecalcRequestRepository
	{
		private const string RequestQuery = @"
INSERT INTO public.""RecalcRequests"" (""EntityType"", ""EntityId"", ""RequestedAt"")
VALUES (:type, :entityId, timezone('utc', now()))
ON CONFLICT (""EntityType"", ""EntityId"") DO UPDATE
	SET ""RequestedAt"" = EXCLUDED.""RequestedAt""
	WHERE public.""RecalcRequests"".""RequestedAt"" < EXCLUDED.""RequestedAt"" - make_interval(secs => :staleSeconds)
RETURNING 1;";

		private const string CompleteQuery = @"DELETE FROM public.""RecalcRequests"" WHERE ""EntityType"" = :type AND ""EntityId"" = :entityId;";

		public RecalcRequestRepository(IConnectionProvider connectionProvider): base(connectionProvider, ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// RETURNING 1 yields a row only when the insert succeeds or the conflict update passes its
		/// staleness test; otherwise ExecuteScalar gets no row, returns null and the result is
		/// false. With staleAfter of 30 seconds, an existing request made 10 seconds ago gives
		/// false, while one made 45 seconds ago is re-stamped and gives true.
		/// </summary>
		public bool TryRequest(Server.Dal.Recalc.RecalcEntityType type, long entityId, TimeSpan staleAfter)
		{
			using var connection= GetConnection();
			var rows = connection.ExecuteScalar<int?>(RequestQuery, new { type = (short)type, entityId = entityId, staleSeconds = staleAfter.TotalSeconds });
			return rows == 1;
		}

		/// <summary>
		/// Removes the request row, so the next TryRequest for this entity inserts afresh and
		/// returns true.
		/// </summary>
		public void Complete(Server.Dal.Recalc.RecalcEntityType type, long entityId)
		{
			using var connection= GetConnection();
			connection.Execute(CompleteQuery, new { type = (short)type, entityId = entityId });
		}
	}
}
