/*
 * Pairs a field id with its value kept as a string.
 */
namespace Storage.Server.Dal.FlexibleTables.Entites
{
    public sealed class FlexibleTableEntityItem
    {
        public long FieldId { get; set; }
        public string Value { get; set; }
    }
}
