/*
 * Pairs a column id with its value kept as a string.
 */
namespace Storage.Server.Dal.FlexibleTables.Entites
{
    public sealed class FlexibleTableRowFieldsValue
    {
        public long ColumnId { get; set; }
        public string Value { get; set; }
    }
}
