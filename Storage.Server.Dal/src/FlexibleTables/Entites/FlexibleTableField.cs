/*
 * Describes one column of a flexible table: its table, name, pattern, format, field type, view
 * type and order.
 */
using Storage.Server.Contracts;

namespace Storage.Server.Dal.FlexibleTables.Entites
{
    public sealed class FlexibleTableField
    {
        public long Id { get; set; }
        public long TableId { get; set; }
        public string Name { get; set; }
        public string Pattern { get; set; }
        public string Format { get; set; }
        public FlexibleTableFieldType Type { get; set; }
        public ViewType ViewType { get; set; }
        public long Order { get; set; }
    }
}
