/*
 * Stores flexible field values as text in FlexibleFieldString and reads them back filtered. Save
 * inserts when Id is 0 and otherwise overwrites the stored text. Get builds an AND-joined filter
 * from the request's table, entities and conditions. Both methods turn values into text with the
 * invariant culture, so a condition matches a stored value only when their invariant texts are
 * equal.
 */
using System.Data;
using System.Globalization;
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.FlexibleTables.Entites;

namespace Storage.Server.Dal.Impl.FlexibleTables
{
    public sealed partial class FlexibleFieldValueRepository
    {
        /// <summary>
        /// Id 0 stores a new value (the new Id is set on it); any other Id replaces the stored value.
        /// Values are kept as text in the string field table.
        /// </summary>
        public FlexibleFieldValue Save(FlexibleFieldValue item)
        {
            ArgumentNullException.ThrowIfNull(item);

            // Converting with the invariant culture stores 1.5 as "1.5" whatever the server
            // culture is; Get converts condition values the same way so the two texts can compare
            // equal.
            var param = new
            {
                item.Id,
                item.TableId,
                item.FieldId,
                item.EntityId,
                Value = Convert.ToString(item.Value, CultureInfo.InvariantCulture)
            };

            using var connection = GetConnection();
            if (item.Id == 0)
            {
                // OUTPUT INSERTED.[Id] returns the new row's identity, which ExecuteScalar reads
                // and writes back onto the item.
                item.Id = connection.ExecuteScalar<long>(
                    "INSERT INTO [dbo].[FlexibleFieldString] ([TableId],[FieldId],[EntityId],[Value]) OUTPUT INSERTED.[Id] VALUES (@TableId,@FieldId,@EntityId,@Value)",
                    param, commandType: CommandType.Text);
            }
            else
            {
                // Only Value changes; the row keeps its TableId, FieldId and EntityId. An Id with
                // no row changes nothing, and the item is still returned.
                connection.Execute("UPDATE [dbo].[FlexibleFieldString] SET [Value]=@Value WHERE [Id]=@Id", param, commandType: CommandType.Text);
            }

            return item;
        }

        /// <summary>
        /// Values of the table (when given) and of the entities (when given), only of entities that
        /// have, for every condition, the condition's value in the condition's field.
        /// </summary>
        public List<FlexibleFieldValue> Get(FlexibleFieldValueRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            var where = new List<string>();
            var parameters = new DynamicParameters();
            if (request.TableId.HasValue)
            {
                where.Add("v.[TableId]=@tableId");
                parameters.Add("@tableId", request.TableId.Value);
            }

            if (request.EntityIds.FastAny())
            {
                where.Add("v.[EntityId] IN (SELECT [Id] FROM @entityIds)");
                // The ids go in as a table parameter that the IN subquery reads.
                parameters.Add("@entityIds", request.EntityIds.ToLongIds(x => x));
            }

            if (request.Conditions.FastAny())
            {
                // Numbered parameter names keep conditions apart: two conditions use
                // @conditionField0/@conditionValue0 and @conditionField1/@conditionValue1. Every
                // EXISTS clause is ANDed, so an entity must meet all conditions.
                for (var i = 0; i < request.Conditions.Count; i++)
                {
                    where.Add($"EXISTS (SELECT 1 FROM [dbo].[FlexibleFieldString] c with(nolock) WHERE c.[EntityId]=v.[EntityId] AND c.[FieldId]=@conditionField{i} AND c.[Value]=@conditionValue{i})");
                    parameters.Add($"@conditionField{i}", request.Conditions[i].FieldId);
                    parameters.Add($"@conditionValue{i}", Convert.ToString(request.Conditions[i].Value, CultureInfo.InvariantCulture));
                }
            }

            var sql = "SELECT v.[Id],v.[TableId],v.[FieldId],v.[EntityId],v.[Value] FROM [dbo].[FlexibleFieldString] v with(nolock) " + SqlHelper.GetWhere(where, " AND ");
            using var connection = GetConnection();
            return connection.Query<FlexibleFieldValue>(sql, parameters, commandType: CommandType.Text).ToList();
        }
    }
}
