/*
 * Holds one flexible field value for one entity. It has a string column and nullable int, long,
 * bool, date and double columns. Its FieldType is resolved from OrdinalFieldId through
 * FieldTypes.GetByValue each time it is read.
 */
using System;
using System.Text.Json.Serialization;
using Storage.Server.Contracts.Query;
using Storage.Server.Dal.FlexibleTables.Types;

namespace Storage.Server.Dal.FlexibleTables.Entites;

public class FlexibleFieldValue
{
    public long Id { get; set; }

    /// <summary>
    /// This short key is what FieldTypes.GetByValue receives when the FieldType property is read.
    /// </summary>
    public short OrdinalFieldId { get; set; }

    public int EntityType { get; set; }

    public long EntityId { get; set; }

    public string StringValue { get; set; }

    public int? IntValue { get; set; }

    public long? LongValue { get; set; }

    public bool? BoolValue { get; set; }

    public DateTime? DateValue { get; set; }

    public double? DoubleValue { get; set; }

    /// <summary>
    /// Возвращает ссылку на тип данных этого поля.
    /// </summary>
    public FieldTypes FieldType => FieldTypes.GetByValue(this.OrdinalFieldId);
}
