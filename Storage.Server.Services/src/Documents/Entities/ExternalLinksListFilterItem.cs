/*
 * External link filter item that adds nothing to its base beyond fixing FilterType.
 */
using Storage.Server.Services.Common;

namespace Storage.Server.Services.Documents.Entities;

public sealed class ExternalLinksListFilterItem : ListFilterItemBase<FilterType>
{
}
