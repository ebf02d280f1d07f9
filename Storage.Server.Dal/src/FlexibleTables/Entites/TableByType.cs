/*
 * Groups eight string settings for one table: alias, name, id and entity id fields, field value
 * and field id, a parameter prefix and entity insert fields.
 */
namespace Storage.Server.Dal.FlexibleTables.Entites
{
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
}
