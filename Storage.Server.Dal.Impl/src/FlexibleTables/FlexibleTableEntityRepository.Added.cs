/*
 * Reads and writes flexible-table entities in FlexibleTableEntity and their field values. The
 * values live in one table per value type (Int, String, Bit, BigInt, Float, Date), keyed by
 * EntityId and FieldId. Each method opens its own connection through GetConnection and disposes it
 * on return, so no transaction spans two calls. Id lists travel as a table parameter built by
 * ToLongIds and are read as SELECT [Id] FROM @ids. Reads marked nolock can see rows that other
 * sessions have not committed.
 */
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Dal.FlexibleTables.Entites;
using System.Data;

namespace Storage.Server.Dal.Impl.FlexibleTables
{
    public sealed partial class FlexibleTableEntityRepository
    {
        /// <summary>
        /// The entity rows with these ids; empty for no ids.
        /// </summary>
        public List<FlexibleTableEntity> Get(List<long> ids)
        {
            // No ids gives a new empty list without opening a connection.
            if (!ids.FastAny())
                return new List<FlexibleTableEntity>(0);

            using var connection = GetConnection();
            return connection.Query<FlexibleTableEntity>("SELECT [TableId],[Id],[Timestamp],[Order] FROM [dbo].[FlexibleTableEntity] with(nolock) WHERE [Id] IN (SELECT [Id] FROM @ids)",
                new { ids = ids.ToLongIds(x => x) }, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// One page of the entities chosen by the request (ids, tables, the caller's id subqueries and
        /// joins, in the caller's order, by Id when none is given), each with its values from every
        /// value table, as text.
        /// </summary>
        public List<FlexibleFieldValue> Get(FlexibleTableEntityItemRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            // Each filter below becomes one condition, and GetWhere joins them with AND, so an
            // entity must pass all of them.
            var where = new List<string>();
            // Ids are written into the text as numbers: [5, 9] gives fte.[Id] IN (5,9).
            if (request.EntityIds.FastAny())
            {
                where.Add("fte.[Id] IN (" + string.Join(",", request.EntityIds) + ")");
            }

            // Each condition is a subquery that returns entity ids; any parameters it uses must be
            // in request.Param.
            if (request.Conditions.FastAny())
            {
                where.AddRange(request.Conditions.Select(x => "fte.[Id] IN (" + x + ")"));
            }

            if (request.TableIds.FastAny())
            {
                where.Add("fte.[TableId] IN (" + string.Join(",", request.TableIds) + ")");
            }

            // Join fragments follow the alias fte in the given order, separated by spaces.
            var join = request.Join is null ? string.Empty : string.Join(" ", request.Join);
            // OFFSET ... FETCH needs an ORDER BY, so Id is used when none is given; a caller's
            // Order replaces the whole clause and must start with ORDER BY itself.
            var order = string.IsNullOrWhiteSpace(request.Order) ? "ORDER BY fte.[Id]" : request.Order;
            // Paging runs on entities before values are attached, so Size counts entities: Offset
            // 20, Size 10 picks the 21st to 30th entity and then returns all of their values.
            var page = $"SELECT fte.* FROM [dbo].[FlexibleTableEntity] fte {join} {SqlHelper.GetWhere(where, " AND ")} {order} OFFSET {request.Offset} ROWS FETCH NEXT {request.Size} ROWS ONLY";

            // OUTER APPLY keeps an entity that has no values as one row whose value columns are
            // null. Every value is cast to NVARCHAR(MAX) so UNION ALL can combine the six tables,
            // and each row is tagged with a Type label; dates use style 126, ISO 8601 text.
            var query = "SELECT temp.[Id] AS [EntityId], temp.[TableId], temp.[Order] AS [EntityOrder], fields.* "
                        + $"FROM ({page}) temp "
                        + "OUTER APPLY ("
                        + "SELECT [Id], [FieldId], CAST([Value] AS NVARCHAR(MAX)) AS [Value], 'int' AS [Type] FROM [dbo].[FlexibleFieldInt] WHERE [EntityId] = temp.[Id] "
                        + "UNION ALL SELECT [Id], [FieldId], CAST([Value] AS NVARCHAR(MAX)), 'string' FROM [dbo].[FlexibleFieldString] WHERE [EntityId] = temp.[Id] "
                        + "UNION ALL SELECT [Id], [FieldId], CAST([Value] AS NVARCHAR(MAX)), 'bit' FROM [dbo].[FlexibleFieldBit] WHERE [EntityId] = temp.[Id] "
                        + "UNION ALL SELECT [Id], [FieldId], CAST([Value] AS NVARCHAR(MAX)), 'bigint' FROM [dbo].[FlexibleFieldBigInt] WHERE [EntityId] = temp.[Id] "
                        + "UNION ALL SELECT [Id], [FieldId], CAST([Value] AS NVARCHAR(MAX)), 'float' FROM [dbo].[FlexibleFieldFloat] WHERE [EntityId] = temp.[Id] "
                        + "UNION ALL SELECT [Id], [FieldId], CONVERT(NVARCHAR(MAX), [Value], 126), 'date' FROM [dbo].[FlexibleFieldDate] WHERE [EntityId] = temp.[Id]) fields";

            using var connection = GetConnection();
            // request.Param supplies the parameters for Conditions, Join and Order alike.
            return connection.Query<FlexibleFieldValue>(query, request.Param, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Runs the caller's statement that writes entity values.
        /// </summary>
        public void Save(string query, DynamicParameters parameters)
        {
            using var connection = GetConnection();
            connection.Execute(query, parameters, commandType: CommandType.Text);
        }

        /// <summary>
        /// Number of entities of the table.
        /// </summary>
        public long CountByTable(long tableId)
        {
            using var connection = GetConnection();
            return connection.ExecuteScalar<long>("SELECT COUNT(*) FROM [dbo].[FlexibleTableEntity] with(nolock) WHERE [TableId] = @TableId", new { TableId = tableId }, commandType: CommandType.Text);
        }

        /// <summary>
        /// The highest order of the table's entities, 0 when it has none.
        /// </summary>
        public long LastOrderByTable(long tableId)
        {
            using var connection = GetConnection();
            // MAX over no rows is NULL, which is read as long? and turned into 0.
            return connection.ExecuteScalar<long?>("SELECT MAX([Order]) FROM [dbo].[FlexibleTableEntity] with(nolock) WHERE [TableId] = @TableId", new { TableId = tableId }, commandType: CommandType.Text) ?? 0;
        }

        /// <summary>
        /// Puts the entity at <paramref name="order"/> in its table, moving the entities from that place
        /// on one down.
        /// </summary>
        public void UpdateOrder(long id, long tableId, long order)
        {
            // Shifting first frees the slot: every entity of the table at order or above moves one
            // down, the moved one too if it is there, and then it gets order. Its old place is not
            // closed up, so orders can have gaps: moving the entity at 1 to order 3 among 1, 2, 3
            // gives it 3 and the others 2 and 4.
            const string sql = @"UPDATE [dbo].[FlexibleTableEntity] SET [Order] = [Order] + 1 WHERE [TableId] = @TableId AND [Order] >= @Order;
                                 UPDATE [dbo].[FlexibleTableEntity] SET [Order] = @Order WHERE [Id] = @Id;";

            using var connection = GetConnection();
            connection.Execute(sql, new { Id = id, TableId = tableId, Order = order }, commandType: CommandType.Text);
        }

        /// <summary>
        /// Deletes the entities and every value stored for them.
        /// </summary>
        public void Delete(List<long> ids)
        {
            if (!ids.FastAny())
                return;

            // Values are removed from every value table before the entity rows, all matched
            // against the same @ids in one batch.
            const string sql = @"DELETE FROM [dbo].[FlexibleFieldInt] WHERE [EntityId] IN (SELECT [Id] FROM @ids);
                                 DELETE FROM [dbo].[FlexibleFieldString] WHERE [EntityId] IN (SELECT [Id] FROM @ids);
                                 DELETE FROM [dbo].[FlexibleFieldBit] WHERE [EntityId] IN (SELECT [Id] FROM @ids);
                                 DELETE FROM [dbo].[FlexibleFieldFloat] WHERE [EntityId] IN (SELECT [Id] FROM @ids);
                                 DELETE FROM [dbo].[FlexibleFieldDate] WHERE [EntityId] IN (SELECT [Id] FROM @ids);
                                 DELETE FROM [dbo].[FlexibleFieldBigInt] WHERE [EntityId] IN (SELECT [Id] FROM @ids);
                                 DELETE FROM [dbo].[FlexibleTableEntity] WHERE [Id] IN (SELECT [Id] FROM @ids);";

            using var connection = GetConnection();
            connection.Execute(sql, new { ids = ids.ToLongIds(x => x) }, commandType: CommandType.Text);
        }

        /// <summary>
        /// Deletes every entity row of the table.
        /// </summary>
        public void DeleteByTableId(long tableId)
        {
            using var connection = GetConnection();
            // Only the entity rows go; unlike Delete, this does not touch the value tables.
            connection.Execute("DELETE FROM [dbo].[FlexibleTableEntity] WHERE [TableId] = @tableId", new { tableId }, commandType: CommandType.Text);
        }
    }
}
