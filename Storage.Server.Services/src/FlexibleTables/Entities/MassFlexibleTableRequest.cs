/*
 * Wraps a list of long ids for a bulk request; the list has no initializer and may be null.
 */
using System.Collections.Generic;

namespace Storage.Server.Services.FlexibleTables.Entities;

public sealed class MassFlexibleTableRequest
{
    public List<long> Ids { get; set; }
}
