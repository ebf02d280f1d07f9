/*
 * Names, as strings, a table and its alias, its id, entity, value and field columns, a parameter
 * prefix and the insert fields.
 */
namespace Storage.Server.Dal.FlexibleTables;

public sealed class TableByType
{
    public string Alias { get; set; }

    public string Name { get; set; }

    public string IdField { get; set; }
    public string EntityIdField { get; set; }
    public string FieldValue { get; set; }
    public string FieldId { get; set; }
    public string ParamPrefix { get; set; }
    public string EntityInsertFields { get; set; }
}
