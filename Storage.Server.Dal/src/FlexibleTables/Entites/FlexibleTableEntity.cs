/*
 * Holds one entity of a flexible table with its timestamp, order and a list of field id and string
 * value items.
 */
using System;
using System.Collections.Generic;

namespace Storage.Server.Dal.FlexibleTables.Entites
{
    public sealed class FlexibleTableEntity
    {
        public long Id { get; set; }
        public long TableId { get; set; }
        public DateTime Timestamp { get; set; }
        public List<FlexibleTableEntityItem> Items { get; set; }
        public long Order { get; set; }
        
    }
}
