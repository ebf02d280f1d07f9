/*
 * Lists and counts external link statistics for a filter request. It enables, disables or deletes
 * links by id. It also computes a counter for each filter facet. Every method takes
 * allowedCustomerIds alongside its own arguments, and most of them take the same
 * ExternalLinkListRequest.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities.ExternalLinks.Dtos;
using Storage.Server.Contracts.Entities.ExternalLinks.Models;
using Storage.Server.Contracts.Files;

namespace Storage.Server.Dal.Files;

public interface IExternalLinkStatisticsRepository
{
    ICollection<ExternalLinkStatisticsItem> GetExternalLinkStatisticItems(ExternalLinkListRequest request, ICollection<int> allowedCustomerIds);
    long GetCount(ExternalLinkListRequest request, ICollection<int> allowedCustomerIds);
    void SetEnabled(ICollection<long> ids, bool isEnabled, ICollection<int> allowedCustomerIds);
    void Delete(ICollection<long> ids, ICollection<int> allowedCustomerIds);
    /// <summary>
    /// The counter methods return pairs of facet value and count for object type, root directory
    /// type and user id. For the expiration and password bool facets and for one AccessType, they
    /// return a single long count.
    /// </summary>
    Task<IEnumerable<KeyValuePair<EntityTypes, int>>> GetObjectTypesFilterCounterAsync(ExternalLinkListRequest request, ICollection<int> allowedCustomerIds);
    Task<IEnumerable<KeyValuePair<DirectoryType, int>>> GetRootDirectoryFilterCounterAsync(ExternalLinkListRequest request, ICollection<int> allowedCustomerIds);
    Task<IEnumerable<KeyValuePair<long, int>>> GetUserFilterCounterAsync(ExternalLinkListRequest request, ICollection<int> allowedCustomerIds);
    Task<long> GetExpirationStatusFilterCounterAsync(ExternalLinkListRequest request, bool isExpired, ICollection<int> allowedCustomerIds);
    Task<long> GetPasswordExistsFilterCounterAsync(ExternalLinkListRequest request, bool isExists, ICollection<int> allowedCustomerIds);
    Task<long> GetAccessTypeFilterCounterAsync(ExternalLinkListRequest request, AccessType accessType, ICollection<int> allowedCustomerIds);
}
