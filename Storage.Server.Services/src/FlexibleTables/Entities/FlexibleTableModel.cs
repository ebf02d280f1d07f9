/*
 * Service model of a flexible table, plus a helper type that pairs a project id with an order
 * value. The table carries its owner, customer, type, status, state, access type, deleting user,
 * update time and project entries.
 */
using System;
using System.Collections.Generic;
using Storage.Server.Contracts;
using Storage.Server.Contracts.FlexibleTable;
using Storage.Server.Dal.FlexibleTables.Entites;

namespace Storage.Server.Services.FlexibleTables.Entities;

public sealed class FlexibleTableModel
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

    /// <summary>
    /// A list of project id and order pairs; it has no initializer and may be null.
    /// </summary>
    public List<OrderInProjectItem> ProjectIdsWithOrder { get; set; }

    public AccessType AccessType { get; set; }

    public long? DeleteUserId { get; set; }

    public DateTime? Updated { get; set; }
}

public sealed class OrderInProjectItem
{
    public long ProjectId { get; set; }

    public long Order { get; set; }
}
