/*
 * Holds one row of flexible field data: the entity, its order and table, followed by six groups of
 * nullable id, field and value properties.
 */
using System;

namespace Storage.Server.Dal.FlexibleTables.Entites
{
    public sealed class FlexibleFieldValueData
    {
        public long Id { get; set; }
        public long EntityId { get; set; }
        public long EntityOrder { get; set; }
        public long TableId { get; set; }
        
        /// <summary>
        /// The value types of the groups are int, string, bool, long, double and DateTime, all
        /// nullable, so a row may leave any group empty.
        /// </summary>
        public long? iid { get; set; }

        public long? ifield { get; set; }

        public int? ivalue { get; set; }

        public long? sfield { get; set; }
        public long? sid { get; set; }
        public string svalue { get; set; }

        public long? bitfield { get; set; }
        public long? bitid { get; set; }
        public bool? bitvalue { get; set; }

        public long? bid { get; set; }
        public long? bfield { get; set; }
        public long? bvalue { get; set; }

        public long? fid { get; set; }
        public long? ffield { get; set; }
        public double? fvalue { get; set; }

        public long? did { get; set; }
        public long? dfield { get; set; }
        public DateTime? dvalue { get; set; }
    }
}
