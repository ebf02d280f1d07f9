/*
 * Turns each user, role, customer and contact notification (save, update, delete, plus security
 * change for users) into one record call on the federation outbox, passing the entity id, a change
 * action and a boolean flag. Every public method goes through Safe. Safe waits synchronously for
 * the outbox task and catches and logs any failure, so a notification returns normally even when
 * recording fails.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Dal.Federation;
using Storage.Server.Services.Federation;

namespace Storage.Server.Services.Impl.Federation;

/// <summary>
/// Обработчик событий сохранения сущностей: ставит изменение в исходящую очередь федерации, синхронно
/// дожидаясь async-метода. Сбой тут не должен ронять основную операцию — просто логируем.
/// </summary>
public sealed class FederationChangeNotifier : IFederationChangeNotifier
{
	private readonly IFederationOutbox _outbox;
	private readonly ILogger<FederationChangeNotifier> _logger;

	public FederationChangeNotifier(IFederationOutbox outbox, ILogger<FederationChangeNotifier> logger)
	{
		_outbox = outbox;
		_logger = logger;
	}

	/// <summary>
	/// Across all four entity kinds the third argument is false for Save and Update and true for
	/// Delete and SecurityChange; e.g. UserDeleted(42) records id 42 with action Delete and true.
	/// </summary>
	public void UserSaved(long userId) => Safe(() =>
		_outbox.RecordUserChangeAsync(userId, FederationChangeAction.Save, false), nameof(UserSaved), userId);

	public void UserUpdated(long userId) => Safe(() =>
		_outbox.RecordUserChangeAsync(userId, FederationChangeAction.Update, false), nameof(UserUpdated), userId);

	public void UserDeleted(long userId) => Safe(() =>
		_outbox.RecordUserChangeAsync(userId, FederationChangeAction.Delete, true), nameof(UserDeleted), userId);

	public void UserSecurityChanged(long userId) => Safe(() =>
		_outbox.RecordUserChangeAsync(userId, FederationChangeAction.SecurityChange, true), nameof(UserSecurityChanged),
		userId);

	public void RoleSaved(long roleId) => Safe(() =>
		_outbox.RecordRoleChangeAsync(roleId, FederationChangeAction.Save, false), nameof(RoleSaved), roleId);

	public void RoleUpdated(long roleId) => Safe(() =>
		_outbox.RecordRoleChangeAsync(roleId, FederationChangeAction.Update, false), nameof(RoleUpdated), roleId);

	public void RoleDeleted(long roleId) => Safe(() =>
		_outbox.RecordRoleChangeAsync(roleId, FederationChangeAction.Delete, true), nameof(RoleDeleted), roleId);

	public void CustomerSaved(long customerId) => Safe(() =>
		_outbox.RecordCustomerChangeAsync(customerId, FederationChangeAction.Save, false), nameof(CustomerSaved), customerId);

	public void CustomerUpdated(long customerId) => Safe(() =>
		_outbox.RecordCustomerChangeAsync(customerId, FederationChangeAction.Update, false), nameof(CustomerUpdated),
		customerId);

	public void CustomerDeleted(long customerId) => Safe(() =>
		_outbox.RecordCustomerChangeAsync(customerId, FederationChangeAction.Delete, true), nameof(CustomerDeleted), customerId);

	public void ContactSaved(long contactId) => Safe(() =>
		_outbox.RecordContactChangeAsync(contactId, FederationChangeAction.Save, false), nameof(ContactSaved), contactId);

	public void ContactUpdated(long contactId) => Safe(() =>
		_outbox.RecordContactChangeAsync(contactId, FederationChangeAction.Update, false), nameof(ContactUpdated), contactId);

	public void ContactDeleted(long contactId) => Safe(() =>
		_outbox.RecordContactChangeAsync(contactId, FederationChangeAction.Delete, true), nameof(ContactDeleted), contactId);

	/// <summary>
	/// Both a synchronous throw from action() and a faulted task end up in the catch, so no
	/// exception reaches the caller of a notification method.
	/// </summary>
	private void Safe(Func<Task> action, string op, long id)
	{
		try
		{
			// GetAwaiter().GetResult() blocks until the outbox call finishes and rethrows its
			// original exception rather than an AggregateException.
			action().GetAwaiter().GetResult();
		}
		catch (Exception ex)
		{
			// op is the nameof of the calling public method, so the warning names the notification
			// kind and entity id that failed.
			_logger.LogWarning(ex, "Federation notify {Op} failed for Id={Id}", op, id);
		}
	}

}
