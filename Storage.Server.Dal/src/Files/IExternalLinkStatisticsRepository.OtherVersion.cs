/*
 * Serves the external link statistics list: reading items and their total count, enabling,
 * disabling and deleting links, and counting matches per filter value for the list's filters.
 * Every method takes the caller's allowed customer ids alongside the request or ids. The counter
 * methods are asynchronous. Some return value-to-count pairs, keyed by object type, root directory
 * type or user id. Others return a single count for one option: an expired flag, a password-exists
 * flag or an access type.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.ExternalLinks.Dtos;
using Storage.Server.Contracts.Entities.ExternalLinks.Models;
using Storage.Server.Contracts.Files;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Storage.Server.Dal.Files;

public interface IExternalLinkStatisticsRepository
{
    /// <summary>
    /// Получает элементы статистики по внешним ссылкам
    /// </summary>
    /// <param name="request">Модель запроса статистики внешних ссылок</param>
    /// <param name="allowedCustomerIds">Организации доступные пользователем</param>
    /// <returns>Коллекция элементов статистики по внешним ссылкам</returns>
    ICollection<ExternalLinkStatisticsItem> GetExternalLinkStatisticItems(
        ExternalLinkListRequest request,
        IEnumerable<int> allowedCustomerIds);
    /// <summary>
    /// Takes the same request and allowed customer ids as GetExternalLinkStatisticItems, so the two
    /// calls can pair a page of items with its total.
    /// </summary>
    long GetCount(ExternalLinkListRequest request, IEnumerable<int> allowedCustomerIds);
    void SetEnabled(IEnumerable<long> ids, bool isEnabled, IEnumerable<int> allowedCustomerIds);
    void Delete(IEnumerable<long> ids, IEnumerable<int> allowedCustomerIds);
    Task<IEnumerable<KeyValuePair<EntityTypes, int>>> GetObjectTypesFilterCounterAsync(
        ExternalLinkListRequest request, ICollection<int> allowedCustomerIds);
    Task<IEnumerable<KeyValuePair<DirectoryType, int>>> GetRootDirectoryFilterCounterAsync(
        ExternalLinkListRequest request, ICollection<int> allowedCustomerIds);
    Task<IEnumerable<KeyValuePair<long, int>>> GetUserFilterCounterAsync(
        ExternalLinkListRequest request, ICollection<int> allowedCustomerIds);
    Task<long> GetExpirationStatusFilterCounterAsync(
        ExternalLinkListRequest request, bool isExpired, ICollection<int> allowedCustomerIds);
    Task<long> GetPasswordExistsFilterCounterAsync(
        ExternalLinkListRequest request, bool isExists, ICollection<int> allowedCustomerIds);
    Task<long> GetAccessTypeFilterCounterAsync(
        ExternalLinkListRequest request, AccessType accessType, ICollection<int> allowedCustomerIds);
}
