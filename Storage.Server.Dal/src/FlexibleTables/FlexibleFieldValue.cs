/*
 * Models values of flexible table fields. FlexibleFieldValue keeps one value as an object, and
 * FlexibleFieldValueData keeps one row of typed nullable columns. The condition and request
 * classes pick values by table, by entity ids and by field-value pairs.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Storage.Server.Dal.FlexibleTables;

public sealed class FlexibleFieldValue
{
    public long Id { get; set; }

    public long EntityId { get; set; }

    public long TableId { get; set; }

    public long FieldId { get; set; }

    public object Value { get; set; }
}

public sealed class FlexibleFieldValueData
{
    public long Id { get; set; }
    public long EntityId { get; set; }
    public long TableId { get; set; }
    /// <summary>
    /// The columns come in sets, each holding an id, a field id and a value. The value is typed int
    /// for i, string for s, bool for bit, long for b and double for f.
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
}

public sealed class FlexibleFieldValueCondition
{
    public long FieldId { get; set; }

    public object Value { get; set; }
}

public sealed class FlexibleFieldValueRequest
{
    public long? TableId { get; set; }

    public List<long> EntityIds { get; set; }

    public List<FlexibleFieldValueCondition> Conditions { get; set; }
}
