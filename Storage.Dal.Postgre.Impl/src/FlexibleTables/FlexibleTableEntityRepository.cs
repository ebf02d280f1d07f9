/*
 * Maintains ordered entity rows of flexible tables and reads their values spread across six typed
 * field tables. Each row has an Order position within its TableId. Inserts and reorders first push
 * the rows at or after the target position down by one, so positions stay unique. The
 * request-based Get pages entities first and then attaches every field value, so one entity yields
 * one result row per value. Deletes clear the typed field tables before the entity rows.
 */
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Dal.FlexibleTables.Entites;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Storage.Dal.Postgre.Impl.FlexibleTables
{
    public sealed class FlexibleTableEntityRepository : RepositoryBase, IFlexibleTableEntityRepository
    {
        public FlexibleTableEntityRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        { 
        }

        /// <summary>
        /// Each item is written with its own command on one shared connection. An Id of 0 means
        /// insert; any other Id means update. The same list instance is returned, with new ids
        /// filled in.
        /// </summary>
        public List<FlexibleTableEntity> Save(List<FlexibleTableEntity> items)
        {
            ArgumentNullException.ThrowIfNull(items);
            using (var cn = GetConnection())
            {
                foreach (var item in items)
                {
                    var param = new
                    {
                        item.Id,
                        item.TableId,
                        item.Order,
                    };
                    if (item.Id == 0)
                    {
                        // Example: a table has Orders 1, 2 and 3, and an item is inserted at Order
                        // 2. The existing rows become 2→3 and 3→4, and then the new row takes 2.
                        // RETURNING hands the generated Id back through ExecuteScalar.
                        item.Id = cn.ExecuteScalar<long>(@"UPDATE public.""FlexibleTableEntity"" SET ""Order"" = ""Order"" + 1 where ""TableId"" = :TableId and ""Order"" >= :Order; INSERT INTO public.""FlexibleTableEntity""  (""TableId"", ""Order"") SELECT :TableId, :Order  RETURNING ""Id"";", param, commandType: CommandType.Text);
                    }
                    else
                    {
                        // The shift also moves the item's own row if its current Order is at least
                        // the target. The second statement then sets its Order explicitly and
                        // stamps Updated in UTC, matching on both Id and TableId.
                        cn.Execute(@"UPDATE public.""FlexibleTableEntity"" SET ""Order"" = ""Order"" + 1 where ""TableId"" = :TableId and ""Order"" >= :Order; UPDATE public.""FlexibleTableEntity"" SET ""Updated"" = timezone('utc', now()), ""Order"" = :Order WHERE ""Id""=:Id AND ""TableId""=:TableId;", param, commandType: CommandType.Text);
                    }
                }
                return items;
            }
        }

        public List<FlexibleTableEntity> Get(List<long> ids)
        {
            // Returns an empty list without opening a connection when ids has no elements.
            if (!ids.FastAny()) return new List<FlexibleTableEntity>(0);

            using var cn = GetConnection();
            string query = " SELECT \"TableId\",\"Id\",\"Timestamp\", \"Order\" FROM public.\"FlexibleTableEntity\" WHERE \"Id\" IN (SELECT unnest(:ids))";
            var param = new { ids };
            var res = cn.Query<FlexibleTableEntity>(query, param, commandType: CommandType.Text).ToList();
            return res;
        }

        /// <summary>
        /// Every filter present is ANDed together. Each caller-supplied condition is treated as a
        /// subquery of entity ids.
        /// </summary>
        public List<FlexibleFieldValue> Get(FlexibleTableEntityItemRequest request)
        {
            ArgumentNullException.ThrowIfNull(request);

            var where = new List<string>();
            if (request.EntityIds.FastAny())
            {
                where.Add("fte.\"Id\" IN(" + string.Join(",", request.EntityIds) + ")");
            }
            if (request.Conditions.FastAny())
            {
                where.AddRange(request.Conditions.Select(x => "fte.\"Id\" IN(" + x + ")"));
            }
            if (request.TableIds.FastAny())
            {
                where.Add("fte.\"TableId\" IN(" + string.Join(",", request.TableIds) + ")");
            }

            // Order, Join and Conditions are raw SQL text from the request. Any placeholders they
            // use are bound from request.Param at execution.
            var order = request.Order;
            var join = string.Empty;
            if (request.Join is not null)
            {
                join = string.Join(" ", request.Join);
            }

            // LIMIT and OFFSET sit inside the entity subquery, so Size counts entities, not the
            // field-value rows the outer query returns.
            var pagingSql = $" {order} LIMIT {request.Size} OFFSET {request.Offset}";
            var tempTable = $@"SELECT fte.* FROM public.""FlexibleTableEntity"" fte " + $" {join}  {SqlHelper.GetWhere(where, " AND ")}  {pagingSql}";

            // All six value types are cast to text and tagged with a type name, so they share one
            // result shape. LEFT JOIN LATERAL ... ON true keeps entities that have no values,
            // returning them once with null field columns.
            var query = $@"SELECT  temp.""Id"" as ""EntityId"", temp.""TableId"", temp.""Order"" as EntityOrder, fields.* "
                + $@"FROM ({tempTable}) temp "
                + $@"LEFT JOIN LATERAL ( SELECT ""Id"", ""FieldId"", ""Value""::text, 'int' as type FROM public.""FlexibleFieldInt"" WHERE ""EntityId"" = temp.""Id"" "
                + $@"UNION ALL SELECT ""Id"", ""FieldId"", ""Value""::text, 'string' FROM public.""FlexibleFieldString"" WHERE ""EntityId"" = temp.""Id"" "
                + $@"UNION ALL SELECT ""Id"", ""FieldId"", ""Value""::text, 'bit' FROM public.""FlexibleFieldBit"" WHERE ""EntityId"" = temp.""Id"" "
                + $@"UNION ALL SELECT ""Id"", ""FieldId"", ""Value""::text, 'bigint' FROM public.""FlexibleFieldBigInt"" WHERE ""EntityId"" = temp.""Id"" "
                + $@"UNION ALL SELECT ""Id"", ""FieldId"", ""Value""::text, 'float' FROM public.""FlexibleFieldFloat"" WHERE ""EntityId"" = temp.""Id"" "
                + $@"UNION ALL SELECT ""Id"", ""FieldId"", ""Value""::text, 'date' FROM public.""FlexibleFieldDate"" WHERE ""EntityId"" = temp.""Id"") fields ON true;";
            using var cn = GetConnection();
            var res = cn.Query<FlexibleFieldValue>(query, request.Param, commandType: CommandType.Text).ToList();
            return res;
        }

        /// <summary>
        /// Runs a statement built entirely by the caller, with the caller's parameters.
        /// </summary>
        public void Save(string query, DynamicParameters parameters)
        {
            using var cn = GetConnection();
            cn.Execute(query, parameters, commandType: CommandType.Text);
        }

        public long CountByTable(long tableId)
        {
            string query = @"select count(*) from public.""FlexibleTableEntity"" where ""TableId"" = :TableId; ";
            using var cn = GetConnection();
            return cn.ExecuteScalar<long>(query, new { TableId = tableId }, commandType: CommandType.Text);
        }

        /// <summary>
        /// When the table has no rows, MAX returns SQL NULL, which Dapper's
        /// ExecuteScalar&lt;long&gt; turns into 0.
        /// </summary>
        public long LastOrderByTable(long tableId)
        {
            string query = @"select MAX(""Order"") from public.""FlexibleTableEntity"" where ""TableId"" = :TableId; ";
            using var cn = GetConnection();
            return cn.ExecuteScalar<long>(query, new { TableId = tableId }, commandType: CommandType.Text);
        }

        /// <summary>
        /// Makes room at the target position the same way Save does, then moves the row. The second
        /// update matches on Id only.
        /// </summary>
        public void UpdateOrder(long id, long tableId, long order)
        {
            var param = new
            {
                Id = id,
                TableId = tableId,
                Order = order
            };
            using var cn = GetConnection();
            cn.Execute(@"UPDATE public.""FlexibleTableEntity"" SET ""Order"" = ""Order"" + 1 where ""TableId"" = :TableId and ""Order"" >= :Order; UPDATE public.""FlexibleTableEntity"" set ""Order"" = :Order WHERE ""Id""=:Id;", param, commandType: CommandType.Text);
        }

        /// <summary>
        /// Removes field values from all six typed tables, then the entity rows, in one batch, so
        /// no values are left for deleted entities.
        /// </summary>
        public void Delete(List<long> ids)
        {
            if (!ids.FastAny()) return;
            using var cn = GetConnection();
            var deleteFields = @"DELETE FROM public.""FlexibleFieldInt"" WHERE ""EntityId"" IN (SELECT unnest(:ids));"
                + @"DELETE FROM public.""FlexibleFieldString"" WHERE ""EntityId"" IN (SELECT unnest(:ids));"
                + @"DELETE FROM public.""FlexibleFieldBit"" WHERE ""EntityId"" IN (SELECT unnest(:ids));"
                + @"DELETE FROM public.""FlexibleFieldFloat"" WHERE ""EntityId"" IN (SELECT unnest(:ids));"
                + @"DELETE FROM public.""FlexibleFieldDate"" WHERE ""EntityId"" IN (SELECT unnest(:ids));"
                + @"DELETE FROM public.""FlexibleFieldBigInt"" WHERE ""EntityId"" IN (SELECT unnest(:ids));"
                + @"DELETE FROM public.""FlexibleTableEntity"" WHERE ""Id"" IN (SELECT unnest(:ids));";
            var param = new { ids };
            cn.Execute(deleteFields, param, commandType: CommandType.Text);
        }

        /// <summary>
        /// Only entity rows are deleted here. The typed field tables are not touched by this
        /// statement.
        /// </summary>
        public void DeleteByTableId(long tableId)
        {
            var delete = @"DELETE FROM public.""FlexibleTableEntity"" WHERE ""TableId"" = :tableId; ";
            var param = new
            {
                tableId
            };
            using var cn = GetConnection();
            cn.Execute(delete, param, commandType: CommandType.Text);
        }
    }
}
