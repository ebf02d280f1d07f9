/*
 * Requests field values, optionally narrowed by table id, with lists of entity ids and conditions.
 */
using System.Collections.Generic;

namespace Storage.Server.Dal.FlexibleTables.Entites
{
    public sealed class FlexibleFieldValueRequest
    {
        public long? TableId { get; set; }
        public List<long> EntityIds { get; set; }
        public List<FlexibleFieldValueCondition> Conditions { get; set; }
    }
}
