/*
 * Pairs a list of table ids with one FlexibleTableState; the same state is shared by every id in
 * the list.
 */
using System.Collections.Generic;
using Storage.Server.Contracts.FlexibleTable;

namespace Storage.Server.Dal.FlexibleTables.Entites
{
    public sealed class FlexibleTableChangeStateRequest
    {
        public List<long> Ids { get; set; }
        public FlexibleTableState State { get; set; }
    }
}
