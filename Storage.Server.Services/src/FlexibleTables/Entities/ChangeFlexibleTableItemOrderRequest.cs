namespace Storage.Server.Services.FlexibleTables.Entities;

/// <summary>
/// Request to move a field or a row (Id) of the table TableId to position Order.
/// </summary>
public sealed class ChangeFlexibleTableItemOrderRequest
{
    public long Id { get; set; }

    public long TableId { get; set; }

    public long Order { get; set; }
}
