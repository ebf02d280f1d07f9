/*
 * Stores access tokens and their sessions in PostgreSQL through Dapper, and one class serves the
 * token, session and connection repository interfaces. Rotation inserts a new token row and marks
 * the old one Refreshed with a short expiry. The session row then points at the newest token in
 * TokenId and keeps earlier ids in RefreshedTokenIds, so most lookups match a token through either
 * column. Rotation, connection revocation, session creation and per-user deletion first lock the
 * user's Users row FOR UPDATE inside a transaction, so these paths run one at a time per user.
 * Times are written and read with AT TIME ZONE 'UTC', so DateTime values stay in UTC on the C#
 * side.
 */
using Dapper;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal;
using Storage.Server.Dal.Auth;

using System.Data;

namespace Storage.Dal.Postgre.Impl.Auth
{
	/// <summary>
	/// Each method gets its connection from the base class's GetConnection and disposes it with
	/// using, so the instance keeps no connection or transaction state between calls.
	/// </summary>
	public class AccessTokenRepository : RepositoryBase,
		IAccessTokenRepository,
		IUserSessionRepository,
		IConnectionRepository
	{
		/// <summary>
		/// Returns only the id, owner, source and both token strings for the given ids, with the
		/// whole array bound as one ANY parameter. Ids that are not found are skipped. ToList reads
		/// the rows before the connection is disposed.
		/// </summary>
		public IEnumerable<AccessToken> GetConnectionTargets(long[] ids)
		{
			using var connection = GetConnection();
			return connection.Query<AccessToken>(
				"SELECT \"Id\", \"UserId\", \"Source\", \"Token\", \"RefreshToken\" FROM public.\"AccessTokens\" " +
				"WHERE \"Id\" = ANY(:ids)",
				new { ids }).ToList();
		}

		/// <summary>
		/// Returns one row per ConnectionId. DISTINCT ON keeps the first row of each key in ORDER
		/// BY order, and Id DESC makes that row the highest id. Example: tokens 5, 9 and 12 that
		/// share one key yield only 12.
		/// </summary>
		public IEnumerable<AccessToken> GetConnectionTargetsByKeys(Guid[] connectionIds)
		{
			using var connection = GetConnection();
			return connection.Query<AccessToken>(
				"SELECT DISTINCT ON (\"ConnectionId\") \"Id\", \"UserId\", \"Source\", \"Token\", \"RefreshToken\" " +
				"FROM public.\"AccessTokens\" WHERE \"ConnectionId\" = ANY(:connectionIds) ORDER BY \"ConnectionId\", \"Id\" DESC",
				new { connectionIds }).ToList();
		}

		/// <summary>
		/// True only if the token row still matches id, token string, user, application and device,
		/// is unexpired, and is either Active or Refreshed with an expiry no later than graceEnd.
		/// The lateral join finds the session that holds the token as TokenId or, for Refreshed
		/// rows, inside RefreshedTokenIds. With no session, the token passes only when no session
		/// is required. Otherwise the session must be Active, before its absolute end, and tied to
		/// the same user, application and device. IS NOT DISTINCT FROM treats two null device ids
		/// as equal.
		/// </summary>
		private const string ConnectionTokenActiveSql =
			"SELECT EXISTS (\n" +
			"\t\t\t\tSELECT 1 FROM public.\"AccessTokens\" t\n" +
			"\t\t\t\tLEFT JOIN LATERAL (\n" +
			"\t\t\t\t\tSELECT s.* FROM public.\"Sessions\" s WHERE s.\"TokenId\" = t.\"Id\"\n" +
			"\t\t\t\t\tUNION ALL\n" +
			"\t\t\t\t\tSELECT s.* FROM public.\"Sessions\" s WHERE t.\"Status\" = :refreshed AND s.\"RefreshedTokenIds\" @> ARRAY[t.\"Id\"]\n" +
			"\t\t\t\t) s ON TRUE\n" +
			"\t\t\t\tWHERE t.\"Id\" = :Id AND t.\"Token\" = :Token AND t.\"UserId\" = :UserId\n" +
			"\t\t\t\tAND t.\"ApplicationId\" = :ApplicationId AND t.\"DeviceId\" IS NOT DISTINCT FROM :DeviceId\n" +
			"\t\t\t\tAND (t.\"ExpiredAt\" AT TIME ZONE 'UTC') > :now\n" +
			"\t\t\t\tAND (t.\"Status\" = :active OR (t.\"Status\" = :refreshed AND (t.\"ExpiredAt\" AT TIME ZONE 'UTC') <= :graceEnd))\n" +
			"\t\t\t\tAND ((s.\"Id\" IS NULL AND NOT :requiresSession) OR\n" +
			"\t\t\t\t\t(s.\"Status\" = :sessionActive AND s.\"AbsoluteExpiresAt\" > (:now AT TIME ZONE 'UTC')\n" +
			"\t\t\t\t\tAND s.\"UserId\" = t.\"UserId\" AND s.\"ApplicationId\" = t.\"ApplicationId\"\n" +
			"\t\t\t\t\tAND s.\"DeviceId\" IS NOT DISTINCT FROM t.\"DeviceId\")))";

		/// <summary>
		/// requiresSession comes from the caller's snapshot. A token that Get read with
		/// SessionAbsoluteExpiresAt must still have a live session, while one read without it may
		/// have none. Status enums go in as parameters, so the SQL does not depend on their
		/// numbers.
		/// </summary>
		public bool IsConnectionTokenActive(AccessToken token, DateTime now, DateTime graceEnd)
		{
			using var connection = GetConnection();
			return connection.ExecuteScalar<bool>(ConnectionTokenActiveSql, new
			{
				token.Id,
				token.Token,
				token.UserId,
				token.ApplicationId,
				token.DeviceId,
				now,
				graceEnd,
				requiresSession = token.SessionAbsoluteExpiresAt.HasValue,
				active = AccessTokenStatus.Active,
				refreshed = AccessTokenStatus.Refreshed,
				sessionActive = UserSessionStatus.Active
			});
		}

		/// <summary>
		/// Used by Add, AddSessionToken and both rotation paths. It binds AccessToken properties by
		/// name, stores ExpiredAt as UTC and returns the new Id. Each caller first runs
		/// PrepareNewToken or CopyConnectionMetadata, so Timestamp is filled and ConnectionId is
		/// set where needed.
		/// </summary>
		private const string InsertTokenSql =
			"INSERT INTO public.\"AccessTokens\" (\"UserId\", \"ApplicationId\", \"DeviceId\", \"Status\", \"Token\", \"RefreshToken\", \"ExpiredAt\", \"Ip\", \"SystemName\", \"Source\", \"ConnectionId\", \"Protocols\", \"Timestamp\") " +
			"VALUES (:UserId, :ApplicationId, :DeviceId, :Status, :Token, :RefreshToken, (:ExpiredAt AT TIME ZONE 'UTC'), :Ip, :SystemName, :Source, :ConnectionId, :Protocols, :Timestamp) RETURNING \"Id\"";

		/// <summary>
		/// Returns the new token id, or null if rotation is refused. Tokens that cannot be managed
		/// as sessions are refused first. A token found in a session is passed to RotateToken,
		/// which accepts only the session's current token, so an earlier generation matched through
		/// RefreshedTokenIds returns null there. A token read with a session expiry whose session
		/// is no longer found is refused. A sessionless token is rotated here.
		/// </summary>
		public long? RotateConnectionToken(AccessToken oldToken, AccessToken newToken, DateTime graceExpiresAt)
		{
			if (!oldToken.CanManageAsSession)
			{
				return null;
			}
			var session = GetSessionByTokenId(oldToken.Id);
			if (session is not null)
			{
				// A session-owned first observation keeps the exact transition and session/token invariants.
				return RotateToken(oldToken, newToken, DateTime.UtcNow, session.Id, graceExpiresAt);
			}
			if (oldToken.SessionAbsoluteExpiresAt.HasValue)
			{
				return null;
			}
			using var connection = GetConnection();
			using var transaction = connection.BeginTransaction();
			// The user row is locked before the token row, the same order the other per-user
			// writers use. A concurrent rotation of the same token therefore waits, and afterwards
			// sees Status no longer Active.
			connection.Execute("SELECT \"Id\" FROM public.\"Users\" WHERE \"Id\" = :UserId FOR UPDATE", new { oldToken.UserId }, transaction);
			var current = connection.QueryFirstOrDefault<AccessToken>(
				"SELECT *, \"ExpiredAt\" AT TIME ZONE 'UTC' AS \"ExpiredAt\" " +
				"FROM public.\"AccessTokens\" WHERE \"Id\" = :Id FOR UPDATE",
				new { oldToken.Id }, transaction);
			// The locked row must still be Active with the same token and refresh strings, and
			// must belong to the new token's user and application. If not, null is returned
			// without writing, and disposing the uncommitted transaction rolls back the locks.
			if (current?.Status != AccessTokenStatus.Active || current.Token != oldToken.Token ||
			    current.RefreshToken != oldToken.RefreshToken ||
			    current.UserId != newToken.UserId || current.ApplicationId != newToken.ApplicationId)
			{
				return null;
			}
			if (!current.CanManageAsSession)
			{
				// Legacy tokens from an app removed from session-managed sources may not be revived as sessions.
				return null;
			}
			// Must run before the insert, which reads these properties from newToken, and before
			// the update below, which writes newToken.ConnectionId onto the old row so both
			// generations share one key.
			CopyConnectionMetadata(current, newToken);
			var id = connection.ExecuteScalar<long>(InsertTokenSql,
				newToken, transaction);
			// The old row is kept as Refreshed with the caller's grace expiry instead of being
			// deleted, so IsConnectionTokenActive can still accept it for a while.
			connection.Execute(
				"UPDATE public.\"AccessTokens\" SET \"Status\" = :status, " +
				"\"ExpiredAt\" = (:graceExpiresAt AT TIME ZONE 'UTC'), \"ConnectionId\" = :ConnectionId WHERE \"Id\" = :Id",
				new { status = AccessTokenStatus.Refreshed, graceExpiresAt, newToken.ConnectionId, oldToken.Id }, transaction);
			transaction.Commit();
			return id;
		}

		/// <summary>
		/// Carries Source, Protocols and Timestamp forward, so rotation does not reset the
		/// Timestamp that GetLastUserLogin orders by. When the old row had no ConnectionId, a Guid
		/// is created, and both rows receive it.
		/// </summary>
		private static void CopyConnectionMetadata(AccessToken current, AccessToken next)
		{
			next.Source = current.Source;
			next.ConnectionId = current.ConnectionId ?? Guid.NewGuid();
			next.Timestamp = current.Timestamp;
			next.Protocols = current.Protocols;
		}

		/// <summary>
		/// Revokes for one user in its own transaction. With all set, it revokes every closable
		/// token and session of the user; otherwise only the listed ids and their connection
		/// groups. includeCredentialTokens also lets through session-manageable tokens that cannot
		/// close a connection.
		/// </summary>
		public void RevokeConnections(long userId, long[] ids, AccessToken? protectedToken,
			bool all, bool includeCredentialTokens = false)
		{
			using var connection = GetConnection();
			using var transaction = connection.BeginTransaction();
			RevokeConnections(connection, transaction, userId, ids, protectedToken, all,
				null, includeCredentialTokens);
			transaction.Commit();
		}

		/// <summary>
		/// Revokes for several users in one transaction. Every user is matched against the same
		/// connectionIds list, and all is false, so only requested targets change.
		/// </summary>
		public void RevokeConnections(IReadOnlyDictionary<long, long[]> targets,
			AccessToken? protectedToken, Guid[] connectionIds)
		{
			using var connection = GetConnection();
			using var transaction = connection.BeginTransaction();
			foreach (var userId in targets.Keys.OrderBy(id => id))
			{
				// User-owned lock order keeps bulk first-observation Sessions and direct TokenIds deadlock-free.
				RevokeConnections(connection, transaction, userId, targets[userId],
					protectedToken, false, connectionIds);
			}
			transaction.Commit();
		}

		/// <summary>
		/// Decides in memory which tokens and sessions to revoke, using the user's rows, and then
		/// runs two updates. Requested tokens expand to every token with the same ConnectionId, and
		/// then to every generation of any session whose chain touches them. The protected token's
		/// connection and session chain stay excluded, even when requested or when all is set.
		/// </summary>
		private static void RevokeConnections(IDbConnection connection, IDbTransaction transaction,
			long userId, long[] ids, AccessToken? protectedToken, bool all,
			Guid[]? connectionIds = null, bool includeCredentialTokens = false)
		{
			// Lock only the affected user's token/session graph; logical connection ids are not table-lock targets.
			connection.Execute("SELECT \"Id\" FROM public.\"Users\" WHERE \"Id\" = :userId FOR UPDATE",
				new { userId }, transaction);
			// Reads every token of the user, not only the requested ones, because matching by key
			// and by session chain needs the whole set. Other writers take the user lock first, so
			// these rows cannot change before the updates.
			var tokens = connection.Query<AccessToken>(
				"SELECT \"Id\", \"UserId\", \"ConnectionId\", \"Source\", \"Token\", \"RefreshToken\" FROM public.\"AccessTokens\"" +
				" WHERE \"UserId\" = :userId",
				new { userId }, transaction).ToList();
			// Lock Sessions by schema-enforced key order before reading refresh-memory predecessors.
			var sessions = connection.Query<SessionTokens>(
				"SELECT \"Id\", \"TokenId\", \"RefreshedTokenIds\" FROM public.\"Sessions\"" +
				" WHERE \"UserId\" = :userId ORDER BY \"Id\" FOR UPDATE",
				new { userId }, transaction).ToList();
			// Null ids or connectionIds become empty sets, so then only the other criterion, or
			// all, selects anything.
			var requestedIds = ids is null ? [] : new HashSet<long>(ids);
			var requestedKeys = connectionIds is null ? [] : new HashSet<Guid>(connectionIds);
			// The whole request fails if an explicitly requested token cannot close as a
			// connection and is not allowed in as a credential token. With all set nothing fails,
			// and such tokens are only filtered out below. The throw happens before any update.
			if (!all && tokens.Any(t => (requestedIds.Contains(t.Id) ||
			    (t.ConnectionId.HasValue && requestedKeys.Contains(t.ConnectionId.Value))) &&
			    !t.CanCloseConnection && (!includeCredentialTokens || !t.CanManageAsSession)))
			{
				throw new ApiException(ApiStatusCode.BadRequest, 51006,
					"Подключение не поддерживает завершение через Sessions");
			}
			// Push-only user tokens can be remnants from an older OAuth2 storage mode.
			tokens = [.. tokens.Where(t => t.CanCloseConnection ||
				(includeCredentialTokens && t.CanManageAsSession))];
			// Ids of the tokens kept after filtering. The loop below skips any session whose
			// current token is not among them.
			var activeIds = tokens.Select(t => t.Id).ToHashSet();
			// Keys of the directly selected tokens, so a token requested by id pulls in the tokens
			// that share its key. Example: requesting id 7 with key K also selects ids 3 and 5 if
			// they carry K.
			var targetKeys = tokens
				.Where(t => all || requestedIds.Contains(t.Id) ||
					(t.ConnectionId.HasValue && requestedKeys.Contains(t.ConnectionId.Value)))
				.Where(t => t.ConnectionId.HasValue)
				.Select(t => t.ConnectionId!.Value)
				.ToHashSet();
			var matchingIds = tokens
				.Where(t => all || requestedIds.Contains(t.Id) ||
					(t.ConnectionId.HasValue && targetKeys.Contains(t.ConnectionId.Value)))
				.Select(t => t.Id)
				.ToHashSet();
			// Looks up the protected token among the kept rows to get its stored key. If it is not
			// there, the key on the caller's object is used.
			var protectedToken2 = protectedToken is null ? null : tokens.FirstOrDefault(t => t.Id == protectedToken.Id);
			var protectedKey = protectedToken2?.ConnectionId ?? protectedToken?.ConnectionId;
			// Every kept token that has the protected id or the protected key, so the caller's own
			// connection survives revoke-all or a request that names it.
			var protectedIds = tokens
				.Where(t => protectedToken is not null && (t.Id == protectedToken.Id ||
					(protectedKey.HasValue && t.ConnectionId == protectedKey)))
				.Select(t => t.Id)
				.ToHashSet();
			// Goes through the sessions in Id order. A session's generation is its earlier ids
			// plus TokenId. A generation that touches a protected id is protected whole.
			// Otherwise, one that touches a match, or any generation under all, marks the session
			// and adds all its ids to matchingIds. Both sets grow during the loop, so if
			// generations share ids, a later session can be decided by ids from an earlier one.
			var sessionIds = new List<long>();
			foreach (var session in sessions)
			{
				// Such a session stays untouched, even if one of its earlier generations matches.
				if (!activeIds.Contains(session.TokenId))
				{
					continue;
				}
				// A refreshed generation may be the only stable key available on a later pill/bulk request.
				var generation = session.RefreshedTokenIds.Append(session.TokenId).ToArray();
				if (generation.Any(protectedIds.Contains))
				{
					protectedIds.UnionWith(generation);
				}
				else if (all || generation.Any(matchingIds.Contains))
				{
					sessionIds.Add(session.Id);
					matchingIds.UnionWith(generation);
				}
			}
			// Protection wins. An id that is in both sets stays active.
			matchingIds.ExceptWith(protectedIds);
			var now = DateTime.UtcNow;
			// Only Active sessions change, so running the revocation again leaves revoked rows and
			// their RevokedAt as they are.
			connection.Execute("UPDATE public.\"Sessions\" SET \"Status\" = :status, \"RevokedAt\" = (:now AT TIME ZONE 'UTC') " +
				"WHERE \"Id\" = ANY(:sessionIds) AND \"Status\" = :active",
				new { status = UserSessionStatus.Revoked, active = UserSessionStatus.Active, now, sessionIds = sessionIds.ToArray() }, transaction);
			// Sets the selected tokens to Disabled with ExpiredAt now, limited to this user's
			// rows. Active and Refreshed rows both qualify, so grace-window generations stop too.
			connection.Execute("UPDATE public.\"AccessTokens\" SET \"Status\" = :status, \"ExpiredAt\" = (:now AT TIME ZONE 'UTC') " +
				"WHERE \"UserId\" = :userId AND \"Id\" = ANY(:tokenIds) AND \"Status\" IN (:active, :refreshed)",
				new { status = AccessTokenStatus.Disabled, active = AccessTokenStatus.Active,
					refreshed = AccessTokenStatus.Refreshed, now, userId, tokenIds = matchingIds.ToArray() }, transaction);
		}

		/// <summary>
		/// The unpaged listing; the private overload does the work.
		/// </summary>
		public IEnumerable<ConnectionDetails> GetActiveConnections(long userId,
			AccessTokenSource? source)
		{
			return GetActiveConnections(userId, source, null);
		}

		/// <summary>
		/// Lists the user's live connections, newest first. A session-backed token counts while its
		/// session is Active and before its absolute end. OAuth2 and sessionless tokens count while
		/// the token itself is unexpired. Only Active tokens appear, so Refreshed grace generations
		/// are never listed.
		/// </summary>
		private List<ConnectionDetails> GetActiveConnections(long userId, AccessTokenSource? source, int? limit)
		{
			using var connection = GetConnection();
			var now = DateTime.UtcNow;
			const int activeSession = (int)UserSessionStatus.Active;
			const int activeToken = (int)AccessTokenStatus.Active;
			const int oauth2 = (int)AccessTokenSource.OAuth2;
			// Enum values go into the SQL as integers, not parameters. null adds no filter, and
			// RemoteAccess also matches UserBroker.
			var sourceFilter = source switch
			{
				null => string.Empty,
				AccessTokenSource.RemoteAccess =>
					$" AND t.\"Source\" IN ({(int)AccessTokenSource.UserBroker}, {(int)AccessTokenSource.RemoteAccess})",
				var value => $" AND t.\"Source\" = {(int)value}"
			};
			// limit stays a bound parameter; only the clause text is switched in.
			var limitClause = limit.HasValue ? " LIMIT :limit" : string.Empty;
			// Placeholders: {0} source filter, {1} limit clause, {2} active token status, {3}
			// active session status, {4} OAuth2 source. Because string.Format runs over this text,
			// any literal brace added later must be doubled. Sessions are not joined for OAuth2
			// tokens, so those rows get no StartedAt.
			const string sql = "SELECT t.*, t.\"ExpiredAt\" AT TIME ZONE 'UTC' AS \"ExpiredAt\", " +
				"a.\"Name\" AS \"ApplicationName\", a.\"Key\" AS \"ApplicationKey\", " +
				"d.*, s.\"Id\", s.\"StartedAt\" AT TIME ZONE 'UTC' AS \"StartedAt\", " +
				"s.\"AbsoluteExpiresAt\" AT TIME ZONE 'UTC' AS \"AbsoluteExpiresAt\"\n" +
				"FROM (\n" +
				"\t\t\t\t\tSELECT c.\"Id\" FROM (\n" +
				"\t\t\t\t\t\tSELECT t.\"Id\" FROM public.\"Sessions\" s\n" +
				"\t\t\t\t\t\tJOIN public.\"AccessTokens\" t ON t.\"Id\" = s.\"TokenId\"\n" +
				"\t\t\t\t\t\tWHERE s.\"UserId\" = :userId AND s.\"Status\" = {3} AND s.\"AbsoluteExpiresAt\" > (:now AT TIME ZONE 'UTC')\n" +
				"\t\t\t\t\t\tAND t.\"UserId\" = :userId AND t.\"Status\" = {2} AND t.\"Source\" <> {4}{0}\n" +
				"\t\t\t\t\t\tUNION ALL\n" +
				"\t\t\t\t\t\tSELECT t.\"Id\" FROM public.\"AccessTokens\" t\n" +
				"\t\t\t\t\t\tWHERE t.\"UserId\" = :userId AND t.\"Status\" = {2} AND t.\"ExpiredAt\" > (:now AT TIME ZONE 'UTC')\n" +
				"\t\t\t\t\t\tAND (t.\"Source\" = {4} OR NOT EXISTS (SELECT 1 FROM public.\"Sessions\" s2 WHERE s2.\"TokenId\" = t.\"Id\")){0}\n" +
				// Enumerate first so the connection list orders and pages by AccessTokens.Id only.
				"\t\t\t\t\t) c\n" +
				"\t\t\t\t\tORDER BY c.\"Id\" DESC{1}\n" +
				"\t\t\t\t) ids\n" +
				"\t\t\t\tJOIN public.\"AccessTokens\" t ON t.\"Id\" = ids.\"Id\"\n" +
				"\t\t\t\tLEFT JOIN public.\"Applications\" a ON a.\"Id\" = t.\"ApplicationId\"\n" +
				"\t\t\t\tLEFT JOIN public.\"Sessions\" s ON s.\"TokenId\" = t.\"Id\" AND t.\"Source\" <> {4}\n" +
				"\t\t\t\tLEFT JOIN public.\"Devices\" d ON d.\"Id\" = t.\"DeviceId\" AND d.\"UserId\" = t.\"UserId\"\n" +
				"\t\t\t\tORDER BY t.\"Id\" DESC";
			// splitOn divides each row at its Id columns into AccessToken, Device and UserSession.
			// The column order must therefore stay token columns with their aliases, then d.*,
			// then s."Id" and the session times. session?. covers rows where no session joined.
			return connection.Query<AccessToken, Device, UserSession, ConnectionDetails>(
				string.Format(sql, sourceFilter, limitClause, activeToken, activeSession, oauth2), (token, device, session) => new ConnectionDetails
				{
					Token = token,
					Device = device,
					StartedAt = session?.StartedAt,
					AbsoluteExpiresAt = session?.AbsoluteExpiresAt
				},
				new { userId, limit, now },
				splitOn: "Id,Id").ToList();
		}

		/// <summary>
		/// Sets a protocol flag with bitwise OR on the token and on every row that shares its
		/// ConnectionId, but only on Active rows that lack the flag. Example: Protocols 1 plus
		/// protocol 2 gives 3, and a row already at 3 is skipped by the &amp; check. For OAuth2
		/// tokens the lock subquery finds no user, so no user row is locked.
		/// </summary>
		public void AddConnectionProtocol(long tokenId, ConnectionProtocol protocol)
		{
			using var connection = GetConnection();
			using var transaction = connection.BeginTransaction();
			// Lock the same user-owned connection graph as enumeration/revocation before OR-merging flags.
			connection.Execute("SELECT \"Id\" FROM public.\"Users\" WHERE \"Id\" = " +
				"(SELECT \"UserId\" FROM public.\"AccessTokens\" WHERE \"Id\" = :tokenId AND \"Source\" <> :oauth2) FOR UPDATE",
				new { tokenId, oauth2 = AccessTokenSource.OAuth2 }, transaction);
			connection.Execute(
				"UPDATE public.\"AccessTokens\" t SET \"Protocols\" = t.\"Protocols\" | :protocol\n" +
				"				FROM public.\"AccessTokens\" observed\n" +
				"				WHERE observed.\"Id\" = :tokenId AND (t.\"Id\" = observed.\"Id\" OR t.\"ConnectionId\" = observed.\"ConnectionId\")\n" +
				"				AND t.\"Status\" = :active AND (t.\"Protocols\" & :protocol) <> :protocol",
				new { protocol = (int)protocol, active = AccessTokenStatus.Active, tokenId }, transaction);
			transaction.Commit();
		}

		/// <summary>
		/// Binds the base repository to the storage server connection from ConstsRepositories.
		/// </summary>
		public AccessTokenRepository(IConnectionProvider connectionProvider)
			: base(connectionProvider, ConstsRepositories.StorageServerConnection) { }

		/// <summary>
		/// Inserts a token and its session atomically and returns the token id. It also fills
		/// session.TokenId and session.Id on the object passed in. The user lock makes the count
		/// check and the inserts run one at a time per user.
		/// </summary>
		public long AddSessionToken(UserSession session, AccessToken token, int? maximumSessionCount)
		{
			ArgumentNullException.ThrowIfNull(session);
			ArgumentNullException.ThrowIfNull(token);
			PrepareNewToken(token);
			using var connection = GetConnection();
			using var transaction = connection.BeginTransaction(IsolationLevel.ReadCommitted);
			// Reads CustomerId under the user lock, and stops if it differs from
			// session.CustomerId.
			var customerId = connection.ExecuteScalar<int?>(
				"SELECT \"CustomerId\" " +
				"FROM public.\"Users\" WHERE \"Id\" = :UserId FOR UPDATE",
				new { session.UserId }, transaction);
			if (customerId != session.CustomerId)
			{
				throw new InvalidOperationException($"Customer changed for user {session.UserId}");
			}
			var now = DateTime.UtcNow;
			// The session must not have ended yet, and the token may not outlive it. Example: a
			// session that ends at 12:00 and a token that expires at 12:05 are rejected.
			if (session.AbsoluteExpiresAt <= now || token.ExpiredAt > session.AbsoluteExpiresAt)
			{
				throw new InvalidOperationException("Invalid session expiration");
			}
			// A null maximum means no limit. Counted sessions are Active, unexpired and still
			// point at an Active token. Example: with a maximum of 3, a count of 3 throws and a
			// count of 2 goes on.
			if (maximumSessionCount.HasValue)
			{
				const string countSql =
					"\n\t\t\t\t\tSELECT COUNT(*) FROM public.\"Sessions\" s\n\t\t\t\t\tJOIN public.\"AccessTokens\" t ON t.\"Id\" = s.\"TokenId\"\n\t\t\t\t\tWHERE s.\"UserId\" = :UserId AND s.\"Status\" = :ActiveSession\n\t\t\t\t\t  AND s.\"AbsoluteExpiresAt\" > (:Now AT TIME ZONE 'UTC') AND t.\"Status\" = :ActiveToken";
				var count = connection.ExecuteScalar<long>(countSql, new
				{
					session.UserId,
					ActiveSession = UserSessionStatus.Active,
					ActiveToken = AccessTokenStatus.Active,
					Now = now
				}, transaction);
				if (count >= maximumSessionCount.Value)
				{
					throw new MaximumSessionCountReachedException();
				}
			}
			// The token is inserted first because the session row stores its id.
			var tokenId = connection.ExecuteScalar<long>(InsertTokenSql, token, transaction);
			session.TokenId = tokenId;
			const string sessionSql = "INSERT INTO public.\"Sessions\" (\"TokenId\", \"UserId\", \"CustomerId\", " +
				"\"ApplicationId\", \"DeviceId\", \"StartedAt\", \"AbsoluteExpiresAt\", \"Status\", \"CreatedIp\", \"SystemName\") " +
				"VALUES (:TokenId, :UserId, :CustomerId, :ApplicationId, :DeviceId, (:StartedAt AT TIME ZONE 'UTC'), " +
				"(:AbsoluteExpiresAt AT TIME ZONE 'UTC'), :Status, :CreatedIp, :SystemName) RETURNING \"Id\"";
			session.Id = connection.ExecuteScalar<long>(sessionSql, session, transaction);
			transaction.Commit();
			return tokenId;
		}

		/// <summary>
		/// Finds the session whose current or earlier generation is the token, with its times read
		/// back as UTC. There is no lock, and the result is null if nothing matches.
		/// </summary>
		public UserSession? GetSessionByTokenId(long tokenId)
		{
			using var connection = GetConnection();
			return connection.QueryFirstOrDefault<UserSession>(
				"SELECT *, \"StartedAt\" AT TIME ZONE 'UTC' AS \"StartedAt\", " +
				"\"AbsoluteExpiresAt\" AT TIME ZONE 'UTC' AS \"AbsoluteExpiresAt\", " +
				"\"RevokedAt\" AT TIME ZONE 'UTC' AS \"RevokedAt\" " +
				"FROM public.\"Sessions\" WHERE (\"TokenId\" = :tokenId OR \"RefreshedTokenIds\" @> ARRAY[:tokenId]::bigint[])",
				new { tokenId });
		}

		/// <summary>
		/// True if the token sits in an Active, unexpired session as current or earlier generation,
		/// is Active or Refreshed and unexpired, and both rows match user, application and device.
		/// Unlike IsConnectionTokenActive, a session is required and there is no grace bound
		/// besides ExpiredAt.
		/// </summary>
		public bool IsCurrentSessionTokenActive(AccessToken token, DateTime now)
		{
			ArgumentNullException.ThrowIfNull(token);
			using var connection = GetConnection();
			return connection.ExecuteScalar<bool>(
				"\n\t\t\t\tSELECT EXISTS (\n" +
				"\t\t\t\t\tSELECT 1 FROM public.\"Sessions\" s\n" +
				"\t\t\t\t\tJOIN public.\"AccessTokens\" t ON (t.\"Id\" = s.\"TokenId\" OR s.\"RefreshedTokenIds\" @> ARRAY[t.\"Id\"])\n" +
				"\t\t\t\t\tWHERE t.\"Id\" = :Id AND t.\"Token\" = :Token\n" +
				"\t\t\t\t\t  AND s.\"Status\" = :ActiveSession AND t.\"Status\" IN (:ActiveToken, :RefreshedToken)\n" +
				"\t\t\t\t\t  AND s.\"UserId\" = :UserId AND t.\"UserId\" = :UserId\n" +
				"\t\t\t\t\t  AND s.\"ApplicationId\" = :ApplicationId AND t.\"ApplicationId\" = :ApplicationId\n" +
				"\t\t\t\t\t  AND s.\"DeviceId\" IS NOT DISTINCT FROM :DeviceId\n" +
				"\t\t\t\t\t  AND t.\"DeviceId\" IS NOT DISTINCT FROM :DeviceId\n" +
				"\t\t\t\t\t  AND s.\"AbsoluteExpiresAt\" > (:Now AT TIME ZONE 'UTC') AND t.\"ExpiredAt\" > (:Now AT TIME ZONE 'UTC'))",
				new
				{
					token.Id,
					token.Token,
					token.UserId,
					token.ApplicationId,
					token.DeviceId,
					Now = now,
					ActiveSession = UserSessionStatus.Active,
					ActiveToken = AccessTokenStatus.Active,
					RefreshedToken = AccessTokenStatus.Refreshed
				});
		}

		/// <summary>
		/// Rotates a session-bound token and returns the new id, or null when the locked state no
		/// longer matches. Locks are taken in the order user, session, token. The session is found
		/// only by its current TokenId.
		/// </summary>
		public long? RotateToken(AccessToken oldToken, AccessToken newToken, DateTime now,
			long expectedSessionId, DateTime refreshedExpiresAt)
		{
			using var connection = GetConnection();
			using var transaction = connection.BeginTransaction();
			connection.Execute("SELECT \"Id\" FROM public.\"Users\" WHERE \"Id\" = :UserId FOR UPDATE",
				new { oldToken.UserId }, transaction);
			var session = connection.QueryFirstOrDefault<UserSession>(
				"SELECT *, \"StartedAt\" AT TIME ZONE 'UTC' AS \"StartedAt\", " +
				"\"AbsoluteExpiresAt\" AT TIME ZONE 'UTC' AS \"AbsoluteExpiresAt\", " +
				"\"RevokedAt\" AT TIME ZONE 'UTC' AS \"RevokedAt\" " +
				"FROM public.\"Sessions\" WHERE \"TokenId\" = :Id FOR UPDATE", new { oldToken.Id }, transaction);
			var current = connection.QueryFirstOrDefault<AccessToken>(
				"SELECT *, \"ExpiredAt\" AT TIME ZONE 'UTC' AS \"ExpiredAt\" " +
				"FROM public.\"AccessTokens\" WHERE \"Id\" = :Id FOR UPDATE", new { oldToken.Id }, transaction);
			// Every identity field of the old token, ExpiredAt included, must equal the locked
			// row, and the new token must keep user, application and device. Example: after a
			// concurrent rotation the row is Refreshed, so the result is null.
			if (current?.Status != AccessTokenStatus.Active || current.Token != oldToken.Token ||
				    current.RefreshToken != oldToken.RefreshToken || current.ExpiredAt != oldToken.ExpiredAt ||
				    current.UserId != oldToken.UserId || current.ApplicationId != oldToken.ApplicationId ||
				    current.DeviceId != oldToken.DeviceId || newToken.UserId != current.UserId ||
				    newToken.ApplicationId != current.ApplicationId ||
				    newToken.DeviceId != current.DeviceId || session?.Id != expectedSessionId)
			{
				return null;
			}
			// The caller's now is replaced by the current UTC time, so the expiry check and the
			// pruning below use the time at which the locks were held.
			now = DateTime.UtcNow;
			// The session must be Active, unexpired and tied to the same user, application and
			// device, and the new token may not outlive it.
			if (session.Status != UserSessionStatus.Active || session.AbsoluteExpiresAt <= now ||
				session.UserId != current.UserId || session.ApplicationId != current.ApplicationId ||
				session.DeviceId != current.DeviceId || newToken.ExpiredAt > session.AbsoluteExpiresAt)
			{
				return null;
			}
			CopyConnectionMetadata(current, newToken);
			var id = connection.ExecuteScalar<long>(
				InsertTokenSql, newToken, transaction);
			// Forget accessToken generations that are already outside every client grace window.
			connection.Execute("DELETE FROM public.\"AccessTokens\" WHERE \"Id\" = " +
				"ANY((SELECT \"RefreshedTokenIds\" FROM public.\"Sessions\" WHERE \"Id\" = :sessionId)::bigint[]) " +
				"AND \"ExpiredAt\" <= (:now AT TIME ZONE 'UTC')",
				new { sessionId = session.Id, now }, transaction);
			// Drop ids deleted above before appending the current generation, preventing FK violations on later rotations.
			connection.Execute("UPDATE public.\"Sessions\" SET \"RefreshedTokenIds\" = ARRAY(SELECT t.\"Id\" " +
				"FROM public.\"AccessTokens\" t WHERE t.\"Id\" = ANY(\"RefreshedTokenIds\")) WHERE \"Id\" = :sessionId",
				new { sessionId = session.Id }, transaction);
			// Runs after the pruning, so the id being rotated out cannot be deleted by it; then
			// points the session at the new token.
			connection.Execute("UPDATE public.\"Sessions\" SET \"TokenId\" = :id, " +
				"\"RefreshedTokenIds\" = array_append(\"RefreshedTokenIds\", :oldTokenId) WHERE \"Id\" = :sessionId",
				new { id, oldTokenId = oldToken.Id, sessionId = session.Id }, transaction);
			// The old token's expiry is capped at the session's absolute end. Example: grace until
			// 12:10 with a session that ends at 12:05 gives 12:05.
			connection.Execute(
				"UPDATE public.\"AccessTokens\" SET \"Status\" = :refreshed, " +
				"\"ExpiredAt\" = (:expiresAt AT TIME ZONE 'UTC'), \"ConnectionId\" = :ConnectionId WHERE \"Id\" = :Id",
				new
				{
					refreshed = AccessTokenStatus.Refreshed,
					expiresAt = refreshedExpiresAt < session.AbsoluteExpiresAt ? refreshedExpiresAt : session.AbsoluteExpiresAt,
					newToken.ConnectionId,
					oldToken.Id
				}, transaction);
			transaction.Commit();
			return id;
		}

		/// <summary>
		/// Revokes one session and disables its current Active token; earlier generations keep
		/// their state. For an unknown session, tokenId is null and both updates match nothing.
		/// Only the session row is locked.
		/// </summary>
		public void RevokeSession(long sessionId, DateTime now)
		{
			using var connection = GetConnection();
			using var transaction = connection.BeginTransaction();
			var tokenId = connection.QueryFirstOrDefault<long?>(
				"SELECT \"TokenId\" FROM public.\"Sessions\" WHERE \"Id\" = :sessionId FOR UPDATE",
				new { sessionId }, transaction);
			connection.Execute("UPDATE public.\"Sessions\" SET \"Status\" = :revoked, \"RevokedAt\" = (:now AT TIME ZONE 'UTC') " +
				"WHERE \"Id\" = :sessionId AND \"Status\" = :active",
				new { sessionId, now, revoked = UserSessionStatus.Revoked, active = UserSessionStatus.Active }, transaction);
			connection.Execute("UPDATE public.\"AccessTokens\" SET \"Status\" = :disabled, \"ExpiredAt\" = (:now AT TIME ZONE 'UTC') " +
				"WHERE \"Id\" = :tokenId AND \"Status\" = :active",
				new { tokenId, now, disabled = AccessTokenStatus.Disabled, active = AccessTokenStatus.Active }, transaction);
			transaction.Commit();
		}

		/// <summary>
		/// In one statement, the CTE revokes the user's Active sessions other than currentSessionId
		/// and disables the tokens they point at. A null currentSessionId revokes all of them.
		/// Sessionless tokens and Refreshed generations are left alone.
		/// </summary>
		public void RevokeOtherSessions(long userId, long? currentSessionId, DateTime now)
		{
			using var connection = GetConnection();
			using var transaction = connection.BeginTransaction();
			connection.Execute("SELECT \"Id\" FROM public.\"Users\" WHERE \"Id\" = :userId FOR UPDATE",
				new { userId }, transaction);
			connection.Execute("\n\t\t\t\tWITH revoked AS\n\t\t\t\t(\n" +
				"\t\t\t\t\tUPDATE public.\"Sessions\"\n" +
				"\t\t\t\t\tSET \"Status\" = :revoked, \"RevokedAt\" = (:now AT TIME ZONE 'UTC')\n" +
				"\t\t\t\t\tWHERE \"UserId\" = :userId AND \"Status\" = :activeSession\n" +
				"\t\t\t\t\t  AND (:currentSessionId IS NULL OR \"Id\" <> :currentSessionId)\n" +
				"\t\t\t\t\tRETURNING \"TokenId\"\n" +
				"\t\t\t\t)\n" +
				"\t\t\t\tUPDATE public.\"AccessTokens\"\n" +
				"\t\t\t\tSET \"Status\" = :disabled, \"ExpiredAt\" = (:now AT TIME ZONE 'UTC')\n" +
				"\t\t\t\tWHERE \"Id\" IN (SELECT \"TokenId\" FROM revoked) AND \"Status\" = :activeToken",
				new
				{
					userId,
					currentSessionId,
					now,
					revoked = UserSessionStatus.Revoked,
					activeSession = UserSessionStatus.Active,
					disabled = AccessTokenStatus.Disabled,
					activeToken = AccessTokenStatus.Active
				}, transaction);
			transaction.Commit();
		}

		/// <summary>
		/// Joins the owning session, as current or earlier generation, to fill
		/// SessionAbsoluteExpiresAt. That value later decides whether IsConnectionTokenActive
		/// requires a live session. Returns null for an unknown id.
		/// </summary>
		public AccessToken? Get(long id)
		{
			return Get("SELECT t.*, t.\"ExpiredAt\" AT TIME ZONE 'UTC' AS \"ExpiredAt\", " +
				"s.\"AbsoluteExpiresAt\" AT TIME ZONE 'UTC' AS \"SessionAbsoluteExpiresAt\" " +
				"FROM public.\"AccessTokens\" t " +
				"LEFT JOIN public.\"Sessions\" s ON (s.\"TokenId\" = t.\"Id\" OR s.\"RefreshedTokenIds\" @> ARRAY[t.\"Id\"]) " +
				"WHERE t.\"Id\"=:Id LIMIT 1", new { Id = id });
		}

		public AccessToken? Get(string token)
		{
			return Get("SELECT t.*, t.\"ExpiredAt\" AT TIME ZONE 'UTC' AS \"ExpiredAt\", " +
				"s.\"AbsoluteExpiresAt\" AT TIME ZONE 'UTC' AS \"SessionAbsoluteExpiresAt\" " +
				"FROM public.\"AccessTokens\" t " +
				"LEFT JOIN public.\"Sessions\" s ON (s.\"TokenId\" = t.\"Id\" OR s.\"RefreshedTokenIds\" @> ARRAY[t.\"Id\"]) " +
				"WHERE t.\"Token\"=:Token LIMIT 1", new { token });
		}

		/// <summary>
		/// Sessions are not joined here, so the result has no SessionAbsoluteExpiresAt.
		/// </summary>
		public AccessToken? GetByRefreshToken(string token)
		{
			return Get("SELECT *, \"ExpiredAt\" AT TIME ZONE 'UTC' AS \"ExpiredAt\" " +
				"FROM public.\"AccessTokens\" WHERE \"RefreshToken\"=:Token LIMIT 1",
				new { token });
		}

		private AccessToken? Get(string sql, object param)
		{
			using var connection = GetConnection();
			return connection.QueryFirstOrDefault<AccessToken>(sql, param);
		}

		/// <summary>
		/// Tokens that cannot be managed as sessions are inserted directly, without a transaction.
		/// The others are inserted under the user lock, so they wait for rotation or revocation of
		/// that user.
		/// </summary>
		public long? Add(AccessToken token)
		{
			PrepareNewToken(token);
			using var connection = GetConnection();
			if (!token.CanManageAsSession)
			{
				return connection.ExecuteScalar<long>(InsertTokenSql, token);
			}
			using var transaction = connection.BeginTransaction();
			connection.Execute(
				"SELECT \"Id\" FROM public.\"Users\" WHERE \"Id\" = :UserId FOR UPDATE",
				new { token.UserId }, transaction);
			var id = connection.ExecuteScalar<long>(InsertTokenSql, token, transaction);
			transaction.Commit();
			return id;
		}

		/// <summary>
		/// Changes the token before insert: a session-manageable token gets a ConnectionId if it
		/// has none, and a default Timestamp becomes the current UTC time.
		/// </summary>
		private static void PrepareNewToken(AccessToken token)
		{
			if (token.CanManageAsSession)
			{
				// Stable across RefreshToken and future reconnect-memory rotation.
				token.ConnectionId ??= Guid.NewGuid();
			}
			if (token.Timestamp == default)
			{
				token.Timestamp = DateTime.UtcNow;
			}
		}

		/// <summary>
		/// Overwrites user, device, status, both token strings and expiry by Id, with no lock and
		/// no status check. Source, ConnectionId, Protocols and Timestamp keep their stored values.
		/// Returns true if a row changed.
		/// </summary>
		public bool Update(AccessToken token)
		{
			using var connection = GetConnection();
			const string sql = "UPDATE public.\"AccessTokens\" SET \"UserId\" = :UserId, \"DeviceId\" = :DeviceId, \"Status\"= :Status, \"Token\" = :Token, \"RefreshToken\" =:RefreshToken, " +
				"\"ExpiredAt\" =(:ExpiredAt AT TIME ZONE 'UTC') WHERE \"Id\" = :Id";
			return (connection.Execute(sql, token) > 0);
		}

		/// <summary>
		/// Hard-deletes the token with this id and any session whose current token it is.
		/// </summary>
		public bool Delete(int id)
		{
			const string predicate = "\"Id\" = :Id";
			return Delete(predicate, new { Id = id });
		}

		/// <summary>
		/// First marks the user's Active sessions revoked. It then deletes the sessions whose
		/// current token is Active, deleting sessions before the tokens they reference, and then
		/// those tokens. Refreshed generations are disabled rather than deleted.
		/// </summary>
		public void Delete(long userId)
		{
			using var connection = GetConnection();
			using var transaction = connection.BeginTransaction();
			var now = DateTime.UtcNow;
			// Serialize with login rotation before deleting all dependent session/token rows.
			connection.Execute("SELECT \"Id\" FROM public.\"Users\" WHERE \"Id\" = :userId FOR UPDATE", new { userId }, transaction);
			connection.Execute("UPDATE public.\"Sessions\" SET \"Status\" = :revoked, \"RevokedAt\" = (:now AT TIME ZONE 'UTC') " +
				"WHERE \"UserId\" = :userId AND \"Status\" = :activeSession",
				new { userId, now, revoked = UserSessionStatus.Revoked, activeSession = UserSessionStatus.Active }, transaction);
			connection.Execute("\n\t\t\t\tDELETE FROM public.\"Sessions\" s\n" +
				"\t\t\t\tWHERE s.\"UserId\" = :userId AND EXISTS (\n" +
				"\t\t\t\t\tSELECT 1 FROM public.\"AccessTokens\" t\n" +
				"\t\t\t\t\tWHERE t.\"Id\" = s.\"TokenId\" AND t.\"UserId\" = :userId\n" +
				"\t\t\t\t\t  AND t.\"Status\" = :activeToken)",
				new { userId, activeToken = AccessTokenStatus.Active }, transaction);
			connection.Execute("DELETE FROM public.\"AccessTokens\" WHERE \"UserId\" = :userId AND \"Status\" = :activeToken",
				new { userId, activeToken = AccessTokenStatus.Active }, transaction);
			connection.Execute("UPDATE public.\"AccessTokens\" SET \"Status\" = :disabled, \"ExpiredAt\" = (:now AT TIME ZONE 'UTC') " +
				"WHERE \"UserId\" = :userId AND \"Status\" = :refreshed",
				new { userId, now, disabled = AccessTokenStatus.Disabled, refreshed = AccessTokenStatus.Refreshed }, transaction);
			transaction.Commit();
		}

		public bool Delete(string token)
		{
			const string predicate = "\"Token\" = :Token";
			return Delete(predicate, new { token });
		}

		/// <summary>
		/// Revokes through RevokeConnections with all set and nothing protected. Credential tokens
		/// that cannot close a connection are filtered out there and stay as they are.
		/// </summary>
		public void MarkActiveTokensAsExpired(long userId)
		{
			RevokeConnections(userId, [], null, true);
		}

		/// <summary>
		/// predicate is joined into the SQL text, and both callers pass constant predicates whose
		/// values are bound through param. Returns true if any session or token row was deleted.
		/// </summary>
		private bool Delete(string predicate, object param)
		{
			using var connection = GetConnection();
			using var transaction = connection.BeginTransaction();
			// Lock matching sessions before deleting AccessTokens to match the session parent-lock order.
			connection.Query<long>("SELECT \"Id\" FROM public.\"Sessions\" WHERE \"TokenId\" IN (SELECT \"Id\" FROM public.\"AccessTokens\" WHERE " +
				predicate + ") ORDER BY \"Id\" FOR UPDATE", param, transaction);
			var sessions = connection.Execute("DELETE FROM public.\"Sessions\" WHERE \"TokenId\" IN (SELECT \"Id\" FROM public.\"AccessTokens\" WHERE " +
				predicate + ")", param, transaction);
			var tokens = connection.Execute("DELETE FROM public.\"AccessTokens\" WHERE " + predicate, param, transaction);
			transaction.Commit();
			return sessions > 0 || tokens > 0;
		}

		/// <summary>
		/// Returns the newest Timestamp across all of the user's tokens, whatever their status.
		/// NULLS LAST puts missing timestamps last, and the result is null when the user has no
		/// tokens.
		/// </summary>
		public DateTime? GetLastUserLogin(long userId)
		{
			using var connection = GetConnection();
			return connection.QueryFirstOrDefault<DateTime?>(
				"SELECT \"Timestamp\" FROM public.\"AccessTokens\" " +
				"WHERE \"UserId\" = :userId ORDER BY \"Timestamp\" DESC NULLS LAST LIMIT 1",
				new { userId });
		}

		public IEnumerable<AccessToken> GetActiveTokens(long userId)
		{
			return GetActiveTokens(userId, null);
		}

		/// <summary>
		/// limit must be at least 1; it caps the listing, newest ids first.
		/// </summary>
		public IEnumerable<AccessToken> GetActiveTokens(long userId, int limit)
		{
			if (limit < 1)
			{
				throw new ArgumentOutOfRangeException(nameof(limit));
			}
			return GetActiveTokens(userId, (int?)limit);
		}

		/// <summary>
		/// Turns connection listings into tokens. Timestamp becomes the session start where a
		/// session joined, and SessionAbsoluteExpiresAt is set, or null when there is no session.
		/// </summary>
		private List<AccessToken> GetActiveTokens(long userId, int? limit)
		{
			return [.. GetActiveConnections(userId, null, limit).Select(x =>
			{
				if (x.StartedAt.HasValue)
				{
					x.Token.Timestamp = x.StartedAt.Value;
				}
				x.Token.SessionAbsoluteExpiresAt = x.AbsoluteExpiresAt;
				return x.Token;
			})];
		}

		/// <summary>
		/// Removes duplicates and returns at once for an empty list; unknown ids are ignored.
		/// Session-manageable tokens are revoked per user through RevokeConnections with credential
		/// tokens allowed, one transaction per user. The other tokens only get ExpiredAt set to now
		/// and keep their status.
		/// </summary>
		public void MarkActiveTokensAsExpired(IEnumerable<long> ids)
		{
			var targetIds = ids.Distinct().ToArray();
			if (targetIds.Length == 0)
			{
				return;
			}
			List<AccessToken> targets;
			// The targets are read on their own connection, which is disposed before each
			// revocation opens its own.
			using (var connection = GetConnection())
			{
				targets = [.. connection.Query<AccessToken>("SELECT \"Id\", \"UserId\", \"Source\", \"Token\", \"RefreshToken\" FROM public.\"AccessTokens\" " +
					"WHERE \"Id\" = ANY(:tokenIds)", new { tokenIds = targetIds })];
			}

			// Group bulk credential rows by user and revoke their whole session graph with one ordered lock.
			foreach (var group in targets.Where(t => t.CanManageAsSession).GroupBy(t => t.UserId))
			{
				RevokeConnections(group.Key, group.Select(t => t.Id).ToArray(), null, false, true);
			}
			var otherIds = targets.Where(t => !t.CanManageAsSession).Select(t => t.Id).ToArray();
			if (otherIds.Length == 0)
			{
				return;
			}
			using var fallbackConnection = GetConnection();
			fallbackConnection.Execute("UPDATE public.\"AccessTokens\" SET \"ExpiredAt\" = (:now AT TIME ZONE 'UTC') " +
				"WHERE \"Id\" = ANY(:otherIds)",
				new { otherIds, now = DateTime.UtcNow });
		}

		/// <summary>
		/// A small view of a session's current and earlier token ids, used by revocation.
		/// RefreshedTokenIds starts as an empty array when the object is created.
		/// </summary>
		private sealed class SessionTokens
		{
			public long Id { get; set; }
			public long TokenId { get; set; }
			public long[] RefreshedTokenIds { get; set; } = [];
		}
	}
}
