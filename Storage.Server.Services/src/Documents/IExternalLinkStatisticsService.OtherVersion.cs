/*
 * Declares queries and bulk actions over external-link statistics, plus saved search filters and
 * CSV export. Listing, counting, enabling, deleting, exporting and filter-data calls all take the
 * caller's role list, while saved-filter calls are keyed by a userId instead. Only the export and
 * filter-data calls are asynchronous, and export writes into a Stream the caller supplies.
 */
using Storage.Server.Services.Common;
using Storage.Server.Services.Documents.Entities;
using Storage.Server.Contracts.Entities.ExternalLinks.Models;
using Storage.Server.Contracts.Entities.ExternalLinks.Dtos;
using Storage.Server.Contracts.Models;
using System.IO;

namespace Storage.Server.Services.Documents
{
    using System.Collections.Generic;
    using System.Threading.Tasks;

	public interface IExternalLinkStatisticsService
	{
		List<ExternalLinkStatisticsItem> GetExternalLinks(ExternalLinkStatisticsRequest request, List<Role> userRoles);

		long GetExternalLinksCount(ExternalLinkStatisticsRequest request, List<Role> userRoles);

		List<ExternalLinkStatisticsItem> SetEnabled(IEnumerable<long> ids, bool isEnabled, List<Role> userRoles);

		List<ExternalLinkStatisticsItem> Delete(IEnumerable<long> ids, List<Role> userRoles);

		Task WriteExportCsvAsync(ExternalLinkExportRequest request, List<Role> userRoles, Stream output);

		string GetExportFileName();

		List<ExternalLinkSearchFilters> GetFilters(long userId);

		long SaveFilter(ExternalLinkSearchFilters filters, long userId);

		void DeleteFilter(long id, long userId);

		Task<ExternalLinksListFilterItem> GetExternalLinkFilterAsync(ExternalLinkFilterDataRequest dataRequest, List<Role> userRoles);
	}
}
