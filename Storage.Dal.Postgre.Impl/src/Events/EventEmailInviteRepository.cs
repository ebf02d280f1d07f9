/*
 * Reads and writes rows of the EventEmailInvite table, each tying an email message to a calendar
 * invite identified by owner, Uid and Sequence. Lookups go by message, by event detail, or by
 * owner and Uid taking the highest Sequence. Writes insert while ignoring rows that collide on the
 * UIDX_EventEmailInvite constraint, set State for one message, or set State to 2 on an owner's
 * earlier sequences of a Uid. Methods given a session context pass it to GetConnection, the rest
 * open a connection without one, and each call opens and disposes its own connection.
 */
using Dapper;
using Storage.Dal.Postgre.Impl;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Dal.Events;

namespace Storage.Dal.Postgre.Impl.Events;

/// <inheritdoc cref="IEventEmailInviteRepository"/>
public sealed class EventEmailInviteRepository : RepositoryBase, IEventEmailInviteRepository
{
	/// <inheritdoc />
	public EventEmailInviteRepository(IConnectionProvider connectionProvider)
		: base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	/// <inheritdoc />
	public EventEmailInvite? GetInviteByMessage(long messageId, ISessionContext? sessionContext)
	{
		// Returns null when no row matches; MessageId is not selected, so it keeps its default in
		// the result, and LIMIT 1 returns just one row if several share the message.
		using var connection = GetConnection(sessionContext);
		return connection.QueryFirstOrDefault<EventEmailInvite>(
			"SELECT \"EventDetailId\", \"Uid\", \"Sequence\", \"Method\", \"State\", \"CalDavBody\", \"RecurrenceDt\" FROM public.\"EventEmailInvite\" WHERE \"MessageId\" = :messageId LIMIT 1",
			new { messageId });
	}

	/// <inheritdoc />
	public EventEmailInvite? GetInviteByEvent(long eventId)
	{
		// eventId is compared with EventDetailId, not with any key of the invite itself;
		// EventDetailId is not selected and keeps its default.
		using var connection = GetConnection();
		return connection.QueryFirstOrDefault<EventEmailInvite>(
			"SELECT \"MessageId\", \"Uid\", \"Sequence\", \"Method\", \"State\", \"CalDavBody\", \"RecurrenceDt\" FROM public.\"EventEmailInvite\" WHERE \"EventDetailId\" = :eventId LIMIT 1",
			new { eventId });
	}

	/// <inheritdoc />
	public EventEmailInvite? GetLastInvite(long ownerId, string uid)
	{
		// Ordering by Sequence descending with LIMIT 1 yields the newest invite for this owner and
		// Uid; CalDavBody is not loaded here.
		using var connection = GetConnection();
		return connection.QueryFirstOrDefault<EventEmailInvite>(
			"SELECT \"MessageId\", \"EventDetailId\", \"Sequence\", \"Method\", \"State\", \"RecurrenceDt\" FROM public.\"EventEmailInvite\" WHERE \"Uid\" = :uid AND \"OwnerId\" = :ownerId ORDER BY \"Sequence\" DESC LIMIT 1",
			new { uid, ownerId });
	}

	/// <inheritdoc />
	public void Insert(EventEmailInvite item, ISessionContext? sessionContext)
	{
		// Parameters bind by property name from item, so the State column is filled from the
		// :Status parameter; a row hitting the unique constraint leaves the stored row unchanged
		// and raises no error.
		using var connection = GetConnection(sessionContext);
		connection.Execute(
			"INSERT INTO public.\"EventEmailInvite\" (\"MessageId\", \"OwnerId\", \"AttachmentId\", \"Uid\", \"EventDetailId\", \"Sequence\", \"Method\", \"State\", \"CalDavBody\", \"RecurrenceDt\") VALUES (:MessageId, :OwnerId, :AttachmentId, :Uid, :EventDetailId, :Sequence, :Method, :Status, :CalDavBody, :RecurrenceDt) ON CONFLICT ON CONSTRAINT \"UIDX_EventEmailInvite\" DO NOTHING",
			item);
	}

	/// <inheritdoc />
	public void MarkAsOutdated(long ownerId, string uid, int beforeSequence)
	{
		// Only sequences strictly below beforeSequence change: with beforeSequence 3, rows with
		// Sequence 1 and 2 get State 2 while row 3 keeps its State.
		using var connection = GetConnection();
		connection.Execute(
			"UPDATE public.\"EventEmailInvite\" SET \"State\" = :state WHERE \"Uid\" = :uid AND \"OwnerId\" = :ownerId AND \"Sequence\" < :beforeSequence",
			new { state = 2, uid, ownerId, beforeSequence });
	}

	/// <inheritdoc />
	public void SetState(long messageId, int state, ISessionContext sessionContext)
	{
		// Updates every row carrying this MessageId; matching none is not an error.
		using var connection = GetConnection(sessionContext);
		connection.Execute(
			"UPDATE public.\"EventEmailInvite\" SET \"State\" = :state WHERE \"MessageId\" = :messageId",
			new { state, messageId });
	}

	/// <inheritdoc />
	public MessageLinkedEventInfo? GetMessageLinkedEventInfo(long messageId, long ownerId, ISessionContext? sessionContext)
	{
		// The first CTE keeps the invite only if its message exists in EmailMessages for the same
		// owner. A positive EventDetailId is used when that detail belongs to the owner; otherwise
		// a non-empty Uid is matched against the owner's EventDetails with equal RecurrenceDt,
		// nulls counting as equal, and accepted only when exactly one candidate matches, so two
		// candidates give NULL. The LEFT JOIN still returns MessageId and Uid with empty detail
		// fields when nothing resolves; no invite at all gives null.
		using var connection = GetConnection(sessionContext);
		return connection.QueryFirstOrDefault<MessageLinkedEventInfo>(
			"WITH invite AS ( " +
			"SELECT i.* " +
			"FROM public.\"EventEmailInvite\" i " +
			"INNER JOIN public.\"EmailMessages\" m " +
			" ON m.\"Id\" = i.\"MessageId\" AND m.\"OwnerId\" = i.\"OwnerId\" " +
			"WHERE i.\"MessageId\" = :messageId AND i.\"OwnerId\" = :ownerId " +
			"LIMIT 1), " +
			"resolved AS ( " +
			"SELECT i.*, " +
			"CASE " +
			" WHEN i.\"EventDetailId\" > 0 THEN " +
			"  (SELECT direct.\"Id\" FROM public.\"EventDetails\" direct " +
			"   WHERE direct.\"Id\" = i.\"EventDetailId\" AND direct.\"OwnerId\" = i.\"OwnerId\") " +
			" WHEN i.\"EventDetailId\" <= 0 AND i.\"Uid\" IS NOT NULL AND i.\"Uid\" <> '' THEN " +
			"  (SELECT CASE WHEN COUNT(*) = 1 THEN MIN(candidate.\"Id\") END " +
			"   FROM public.\"EventDetails\" candidate " +
			"   WHERE candidate.\"OwnerId\" = i.\"OwnerId\" " +
			"     AND candidate.\"Uid\" = i.\"Uid\" " +
			"     AND candidate.\"RecurrenceDt\" IS NOT DISTINCT FROM i.\"RecurrenceDt\") " +
			" ELSE NULL END AS \"ResolvedEventDetailId\" " +
			"FROM invite i" +
			") " +
			"SELECT i.\"MessageId\", i.\"Uid\", d.\"Id\", d.\"Name\", d.\"Description\", d.\"StartDate\" AS \"Date\", d.\"DurationInSeconds\", d.\"OrganizerId\", d.\"Type\", d.\"OriginalId\" FROM resolved i LEFT JOIN public.\"EventDetails\" d ON d.\"Id\" = i.\"ResolvedEventDetailId\"",
			new { messageId, ownerId });
	}
}
