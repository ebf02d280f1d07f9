using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Federation
{
    /// <summary>
    /// Федерация серверов: администрирование серверов и обмен данными
    /// </summary>
    public interface IFederationAdminService
    {
        /// <summary>
        /// Возвращает список серверов федерации.
        /// </summary>
        Task<IReadOnlyList<FederationServerAdminDto>> GetServersAsync(int customerId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Возвращает серверы федерации пользователей клиента.
        /// </summary>
        Task<IReadOnlyList<FederationUserServerDto>> GetUserServersAsync(int customerId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Создаёт сервер федерации.
        /// </summary>
        Task<FederationServerAdminDto> CreateServerAsync(int customerId, FederationServerEditDto dto, CancellationToken cancellationToken = default);

        /// <summary>
        /// Обновляет сервер федерации.
        /// </summary>
        Task UpdateServerAsync(long id, int customerId, FederationServerEditDto dto, CancellationToken cancellationToken = default);

        /// <summary>
        /// Удаляет сервер федерации.
        /// </summary>
        Task DeleteServerAsync(long id, int customerId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Возвращает дерево экспортируемых сущностей клиента.
        /// </summary>
        Task<IReadOnlyList<FederationCustomerNodeDto>> GetExportTreeAsync(int customerId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Возвращает итог экспортируемого объема для выбранных сущностей.
        /// </summary>
        Task<FederationExportScopePreviewDto> GetExportScopePreviewAsync(int customerId,
            IReadOnlyCollection<FederationExportScopeItemDto> scope,
            CancellationToken cancellationToken = default);

        /// <summary>
        /// Возвращает данные текущего сервера.
        /// </summary>
        Task<FederationSelfDto> GetSelfAsync(int customerId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Edit counterpart of GetSelfAsync for the current server's data. Like every method in
        /// this interface it is scoped by customerId. The token defaults to default, so callers
        /// that omit it cannot cancel.
        /// </summary>
        Task UpdateSelfAsync(int customerId, FederationSelfEditDto dto, CancellationToken cancellationToken = default);

        /// <summary>
        /// Формирует пакет экспорта данных текущего сервера для других серверов.
        /// </summary>
        Task<FederationExportDto> GetExportAsync(int customerId, CancellationToken cancellationToken = default);

        /// <summary>
        /// Импортирует пакет экспорта с другого сервера и регистрирует/обновляет его запись федерации.
        /// </summary>
        Task<FederationServerAdminDto> ImportServerAsync(int customerId, FederationExportDto dto, CancellationToken cancellationToken = default);

        /// <summary>
        /// Повторно синхронизирует собственные данные сервера.
        /// </summary>
        Task<int> ResyncOwnDataAsync(CancellationToken cancellationToken = default);
    }
}
