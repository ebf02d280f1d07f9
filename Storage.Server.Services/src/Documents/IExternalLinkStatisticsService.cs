/*
 * Declares the contract for external link statistics: listing, counting, enabling or disabling,
 * deleting and exporting links, plus saved search filters. Listing, counting, bulk changes and
 * export all take the caller's roles, while the saved filter methods are keyed by a user id
 * instead. The count method takes the same request type as the list method, so one request can
 * serve both a page and its total.
 */
using Storage.Server.Contracts.Entities.ExternalLinks.Dtos;
using Storage.Server.Contracts.Entities.ExternalLinks.Models;
using Storage.Server.Contracts.Models;
using Storage.Server.Services.Common;
using Storage.Server.Services.Documents.Entities;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace Storage.Server.Services.Documents;

public interface IExternalLinkStatisticsService
{
    List<ExternalLinkStatisticsItem> GetExternalLinks(ExternalLinkStatisticsRequest request, List<Role> userRoles);
    long GetExternalLinksCount(ExternalLinkStatisticsRequest request, List<Role> userRoles);
    List<ExternalLinkStatisticsItem> SetEnabled(ICollection<long> ids, bool isEnabled, List<Role> userRoles);
    List<ExternalLinkStatisticsItem> Delete(ICollection<long> ids, List<Role> userRoles);
    /// <summary>
    /// The caller supplies the output stream and the method writes into it asynchronously; the
    /// export file name comes separately from GetExportFileName.
    /// </summary>
    Task WriteExportCsvAsync(ExternalLinkExportRequest request, List<Role> userRoles, Stream output,
        string culture);
    string GetExportFileName(string culture);
    List<ExternalLinkSearchFilters> GetFilters(long userId);
    long SaveFilter(ExternalLinkSearchFilters filters, long userId);
    void DeleteFilter(long id, long userId);
    Task<ExternalLinksListFilterItem> GetExternalLinkFilterAsync(ExternalLinkFilterDataRequest dataRequest,
        List<Role> userRoles);
}
