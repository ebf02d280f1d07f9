namespace Storage.Server.Dal.FlexibleTables.Entites;

/// <summary>
/// One value row in the flexible table store.
/// </summary>
public sealed class FlexibleFieldValue
{
    public long Id { get; set; }

    public long EntityId { get; set; }

    /// <summary>
    /// EntityOrder sits next to EntityId, so one entity can have several ordered rows in a table.
    /// </summary>
    public long EntityOrder { get; set; }

    public long TableId { get; set; }

    public long FieldId { get; set; }

    /// <summary>
    /// Value is typed as object, so its actual type depends on the field.
    /// </summary>
    public object Value { get; set; }
}
