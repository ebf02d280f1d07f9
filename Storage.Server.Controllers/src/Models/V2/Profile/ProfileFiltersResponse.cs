/*
 * Filter response with FilterItems and TotalCount, next to an obsolete nested shape:
 * FilterContainer groups FilterValueContainer entries, each with a label, a numeric value and a
 * counter.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.Entities;

namespace Storage.Server.Controllers.Models.V2.Profile
{
    public sealed class ProfileFiltersResponse
    {
        /// <summary>
        /// Marked Obsolete, so any code that reads or sets it gets a compiler warning.
        /// </summary>
        [System.Obsolete("Удалим позже")] public List<FilterContainer> filters { get; set; }
        public List<CatalogValue> FilterItems { get; set; }
        
        public int TotalCount { get; set; }
    }

	[System.Obsolete("Удалим позже")]
    public class FilterContainer
    {
        public string label { get; set; }
        public string value { get; set; }
        public List<FilterValueContainer> list { get; set; }
    }

	[System.Obsolete("Удалим позже")]
    public class FilterValueContainer
    {
        public string label { get; set; }
        public long value { get; set; }
        public long counter { get; set; }
    }
}
