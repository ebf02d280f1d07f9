/*
 * Response grouping default filters, where each DefaultUserFilter holds a FilterType, its
 * CatalogValue items and a total count.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Entities;
using Storage.Server.Services.Common;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    public sealed class DefaultUserFiltersResponse
    {
        public List<DefaultUserFilter> DefaultFilters { get; set; }
    }
    
    public sealed class DefaultUserFilter
    {
        public FilterType Type { get; set; }
        public List<CatalogValue> Items { get; set; }
        /// <summary>
        /// Held apart from Items, and nothing here keeps it equal to Items.Count.
        /// </summary>
        public int TotalCount { get; set; }
    }
}
