/*
 * Describes an entity item query with table and entity id lists, condition and join strings, an
 * order string, paging by offset and size, and an untyped parameter object.
 */
using System.Collections.Generic;

namespace Storage.Server.Dal.FlexibleTables.Entites
{
    public sealed class FlexibleTableEntityItemRequest
    {
        public List<long> TableIds { get; set; }
        public List<long> EntityIds { get; set; }
        public List<string> Conditions { get; set; }
        public List<string> Join { get; set; }
        public string Order { get; set; }
        public long Offset { get; set; }
        public int Size { get; set; }
        public object Param { get; set; }
    }
}
