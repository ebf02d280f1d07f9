/*
 * Filters flexible tables by ids, owner, type, status and state, with a request type and an access
 * inclusion option.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.FlexibleTable;

namespace Storage.Server.Dal.FlexibleTables.Entites
{
    public sealed class FlexibleTableRequest
    {
        public List<long> Ids { get; set; }
        public long? OwnerId { get; set; }
        public int? Type { get; set; }
        public int? Status { get; set; }
        /// <summary>
        /// States is a list while State is a single nullable value, so both forms can be supplied.
        /// </summary>
        public List<FlexibleTableState> States { get; set; }
        public FlexibleTableState? State { get; set; }
        public FlexibleTableRequestType RequestType { get; set; }
        public FlexibleTableRequestIncludeAcccessType FlexibleTableRequestIncludeAcccessType { get; set; }
    }
}
