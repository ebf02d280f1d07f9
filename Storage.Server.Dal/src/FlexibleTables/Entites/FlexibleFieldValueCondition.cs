namespace Storage.Server.Dal.FlexibleTables.Entites;

/// <summary>Filter on a flexible field value.</summary>
public sealed class FlexibleFieldValueCondition
{
    public long FieldId { get; set; }

    /// <summary>
    /// Value is typed as object and is matched against the field named by FieldId.
    /// </summary>
    public object Value { get; set; }
}
