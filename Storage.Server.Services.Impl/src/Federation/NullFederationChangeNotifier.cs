/*
 * Implements IFederationChangeNotifier with methods that all do nothing, so user, role, customer
 * and contact change calls are accepted and dropped without side effects. The class holds no
 * state.
 */
using Storage.Server.Services.Federation;

namespace Storage.Server.Services.Impl.Federation
{
  /// <summary>
  /// No-op реализация, чтобы доменные сервисы могли вызывать оповещения
  /// через IFederationChangeNotifier, не зная, привязан ли домашний сервер.
  /// </summary>
  public sealed class NullFederationChangeNotifier : IFederationChangeNotifier
  {
    /// <summary>
    /// The id is ignored. Zero, negative and repeated ids are all accepted the same way.
    /// </summary>
    public void UserSaved(long userId) { }

    public void UserUpdated(long userId) { }

    public void UserDeleted(long userId) { }

    public void UserSecurityChanged(long userId) { }

    public void RoleSaved(long roleId) { }

    public void RoleUpdated(long roleId) { }

    public void RoleDeleted(long roleId) { }

    public void CustomerSaved(long customerId) { }

    public void CustomerUpdated(long customerId) { }

    public void CustomerDeleted(long customerId) { }

    public void ContactSaved(long contactId) { }

    public void ContactUpdated(long contactId) { }

    public void ContactDeleted(long contactId) { }
  }
}
