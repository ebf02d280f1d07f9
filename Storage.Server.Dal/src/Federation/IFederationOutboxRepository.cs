using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Dal.Federation.Entities;

namespace Storage.Server.Dal.Federation;

/// <summary>
/// Исходящий поток изменений федерации: повышение версий собственных сущностей и запись в журнал изменений.
/// </summary>
public interface IFederationOutboxRepository
{
    /// <summary>
    /// Повышает версию строки пользователя на единицу и пишет соответствующую запись в общий журнал
    /// изменений федерации.
    /// </summary>
    Task<FederationVersionResult> BumpUserVersionAsync(long userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Повышает версию строки роли на единицу и пишет соответствующую запись в общий журнал
    /// изменений федерации.
    /// </summary>
    Task<FederationVersionResult> BumpRoleVersionAsync(long roleId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Повышает версию строки клиента на единицу и пишет соответствующую запись в общий журнал
    /// изменений федерации.
    /// </summary>
    Task<FederationVersionResult> BumpCustomerVersionAsync(long customerId, CancellationToken cancellationToken = default);


    /// <summary>
    /// Повышает версию строки контакта на единицу и пишет соответствующую запись в общий журнал
    /// изменений федерации.
    /// </summary>
    Task<FederationVersionResult> BumpContactVersionAsync(long contactId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Возвращает идентификаторы собственных сущностей заданного типа, которые ещё не попали в журнал изменений.
    /// </summary>
    /// <param name="entityType">Тип сущности.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    Task<IReadOnlyList<long>> GetOwnUnpublishedIdsAsync(FederationEntityType entityType, CancellationToken cancellationToken = default);
}
