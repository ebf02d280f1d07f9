/*
 * Holds one flexible table: name, description, color, customer, owner, type and status as plain
 * ints, a FlexibleTableState, order, an optional deleting user and update time, and an access
 * type.
 */
using System;
using Storage.Server.Contracts;
using Storage.Server.Contracts.FlexibleTable;

namespace Storage.Server.Dal.FlexibleTables.Entites
{
    public sealed class FlexibleTable
    {
        public long Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Color { get; set; }
        public int CustomerId { get; set; }
        public long OwnerId { get; set; }
        public int Type { get; set; }
        public int Status { get; set; }
        public FlexibleTableState State { get; set; }
        public long Order { get; set; }
        public long? DeleteUserId { get; set; }
        public DateTime? Updated { get; set; }
        public AccessType AccessType { get; set; }
    }
}
