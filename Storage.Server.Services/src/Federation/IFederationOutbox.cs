using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Dal.Federation;

namespace Storage.Server.Services.Federation
{
    /// <summary>
    /// Запись изменений в лог изменений федерации.
    /// </summary>
    public interface IFederationOutbox
    {
        /// <summary>
        /// Фиксирует изменение пользователя.
        /// </summary>
        Task RecordUserChangeAsync(long userId, FederationChangeAction action, bool isSecurity, CancellationToken cancellationToken = default);
        /// <summary>
        /// Фиксирует изменение роли
        /// </summary>
        Task RecordRoleChangeAsync(long roleId, FederationChangeAction action, bool isSecurity, CancellationToken cancellationToken = default);
        /// <summary>
        /// Фиксирует изменение клиента (биллинга).
        /// </summary>
        Task RecordCustomerChangeAsync(long customerId, FederationChangeAction action, bool isSecurity, CancellationToken cancellationToken = default);
        /// <summary>
        /// Фиксирует изменение контакта.
        /// </summary>
        Task RecordContactChangeAsync(long contactId, FederationChangeAction action, bool isSecurity, CancellationToken cancellationToken = default);
        /// <summary>
        /// Первичное заполнение для существующих в хранилище строк.
        /// </summary>
        Task<int> SeedExistingAsync(CancellationToken cancellationToken = default);
    }
}
