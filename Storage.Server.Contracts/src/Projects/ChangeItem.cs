namespace Storage.Server.Contracts.Projects;

/// <summary>
/// Элемент изменений объекта
/// </summary>
public sealed class ChangeItem
{
    /// <summary>
    /// Leaves FieldName null until it is set.
    /// </summary>
    public ChangeItem()
    {

    }

    public ChangeItem(string name)
    {
        FieldName = name;
    }
    
    /// <summary>
    /// Name or attribute name
    /// </summary>
    public string? FieldName { get; set; }
    
    /// <summary>
    /// New value
    /// </summary>
    public object? NewValue { get; set; }
    
    /// <summary>
    /// Old value
    /// </summary>
    public object? OldValue { get; set; }

    /// <summary>
    /// Returns FieldName as is, so the result is null when it was never set.
    /// </summary>
    public override string ToString()
    {
        return FieldName!;
    }
}
