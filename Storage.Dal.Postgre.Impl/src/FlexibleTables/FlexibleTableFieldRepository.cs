/*
 * Reads and writes rows of public."FlexibleTableFields" in PostgreSQL through Dapper, and each
 * method opens its own connection from the base class and disposes it when the method ends.
 * Lookups by table or by id list share one column list, while the count query runs over
 * public."FlexibleTableEntity" (alias fte) with filters and joins supplied by the caller. A type
 * switch maps a field's value type to the per-type value table and alias that such joins use.
 * Saves run in one transaction and skip inserting a name that already exists in the same table,
 * and deleting fields also removes their stored values from the six value tables.
 */
using Dapper;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Dal;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Dal.FlexibleTables.Entites;
using Storage.Server.Contracts.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Dal.Postgre.Impl.FlexibleTables
{
    public sealed class FlexibleTableFieldRepository : RepositoryBase, IFlexibleTableFieldRepository
    {
        /// <summary>
        /// Column list shared by GetByTable and GetIds; Dapper maps each column by name onto a
        /// FlexibleTableField property, so a column added here needs a matching property.
        /// </summary>
        private readonly string _select = "SELECT \"Id\",\"Name\",\"Pattern\",\"Format\",\"TableId\",\"Type\",\"ViewType\",\"Order\" FROM public.\"FlexibleTableFields\"";
        public FlexibleTableFieldRepository(IConnectionProvider connectionProvider) 
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {

        }

        /// <summary>
        /// Returns every field of one table in the order the database yields, because no ORDER BY
        /// is added.
        /// </summary>
        public List<FlexibleTableField> GetByTable(long tableId)
        {
            var parameter = new DynamicParameters();
            parameter.Add(":tableId", tableId);
            var where = new List<string>();
            where.Add("\"TableId\" = :tableId");
            string sql = _select + "  " + SqlHelper.GetWhere(where, " AND ");

            using var db = GetConnection();

            return db.Query<FlexibleTableField>(sql, parameter).ToList();
        }

        /// <summary>
        /// Each non-empty filter adds one condition and the conditions are joined with AND, so an
        /// entity must match all of them. For example, entityIds [1,2] and tableIds [5] give
        /// fte."Id" IN(1,2) AND fte."TableId" IN(5). Each string in conditions is placed inside
        /// IN(...) as a subquery or id list, and param supplies values for any placeholders used in
        /// conditions or joins.
        /// </summary>
        public long GetTotalCount(List<long> entityIds, List<string> conditions, List<long> tableIds, List<string> joins, 
            object param)
        {
            var where = new List<string>();

            if (entityIds.FastAny())
            {
                where.Add($"fte.\"Id\" IN({String.Join<long>(",", entityIds)})");
            }

            if (conditions.FastAny())
            {
                where.AddRange(conditions.Select(x => $"fte.\"Id\" IN({x})").ToList());
            }

            if(tableIds.FastAny())
            {
                where.Add($"fte.\"TableId\" IN({String.Join<long>(",", tableIds)})");
            }

            string joinsStr = String.Empty;
            // Joins may be null; entries are joined with spaces, so each one must be a complete
            // JOIN clause that can refer to the alias fte.
            if(joins != null)
            {
                joinsStr = String.Join(" ", joins);
            }

            string sql = $"SELECT count(*) FROM public.\"FlexibleTableEntity\" fte  {joinsStr} " +
                $" {SqlHelper.GetWhere(where, " AND ")} ";

            using var db = GetConnection();

            return db.ExecuteScalar<long>(sql, param);
        }

        /// <summary>
        /// Returns an empty list without opening a connection when FastAny finds no ids. The ids
        /// are written into the SQL text as numbers, so the parameter object stays empty.
        /// </summary>
        public List<FlexibleTableField> GetIds(List<long> ids)
        {
            if (!ids.FastAny()) 
            {
                return new List<FlexibleTableField>(0);
            }

            var parameter = new DynamicParameters();
            var where = new List<string>();
            where.Add("\"Id\" IN(" + String.Join<long>(",", ids) + ")");
            string sql = _select + "  " + SqlHelper.GetWhere(where, " AND ");

            using var db = GetConnection();

            return db.Query<FlexibleTableField>(sql, parameter).ToList();
        }

        /// <summary>
        /// Builds the SQL pieces for one value type. For BigInt the result is Name
        /// public."FlexibleFieldBigInt", Alias ffbi, EntityIdField ffbi."EntityId", FieldId
        /// ffbi."FieldId" and FieldValue ffbi."Value". NStr and String share the string table. A
        /// type not listed leaves Name and Alias unset, so the derived column strings then begin
        /// with a bare dot.
        /// </summary>
        public TableByType GetTableByType(FlexibleTableFieldType type)
        {
            TableByType tableByType = new TableByType();
            tableByType.EntityInsertFields = "\"TableId\", \"FieldId\", \"EntityId\", \"Value\"";
            tableByType.ParamPrefix = ":";

            switch (type)
            {
                case FlexibleTableFieldType.BigInt:
                    tableByType.Name = "public.\"FlexibleFieldBigInt\"";
                    tableByType.Alias = "ffbi";
                    break;
                case FlexibleTableFieldType.Boolean:
                    tableByType.Name = "public.\"FlexibleFieldBit\"";
                    tableByType.Alias = "ffb";
                    break;
                case FlexibleTableFieldType.Double:
                    tableByType.Name = "public.\"FlexibleFieldFloat\"";
                    tableByType.Alias = "fff";
                    break;
                case FlexibleTableFieldType.Int:
                    tableByType.Name = "public.\"FlexibleFieldInt\"";
                    tableByType.Alias = "ffi";
                    break;
                case FlexibleTableFieldType.NStr:
                case FlexibleTableFieldType.String:
                    tableByType.Name = "public.\"FlexibleFieldString\"";
                    tableByType.Alias = "ffs";
                    break;
                case FlexibleTableFieldType.Data:
                    tableByType.Name = "public.\"FlexibleFieldDate\"";
                    tableByType.Alias = "ffd";
                    break;
                default:
                    break;
            }
            // IdField refers to the fte alias used by the entity table in GetTotalCount.
            tableByType.IdField = "fte.\"Id\"";
            tableByType.EntityIdField = tableByType.Alias + ".\"EntityId\"";
            tableByType.FieldId = tableByType.Alias + ".\"FieldId\"";
            tableByType.FieldValue = tableByType.Alias + ".\"Value\"";

            return tableByType;
        }

        /// <summary>
        /// Items with Id 0 are inserted and receive their new id, and all other items are updated,
        /// all in one transaction. Any exception rolls back the whole batch and is rethrown, so
        /// either every item is saved or none is. The same list instance is returned with the new
        /// ids filled in.
        /// </summary>
        public List<FlexibleTableField> Save(List<FlexibleTableField> items)
        {
            ArgumentNullException.ThrowIfNull(items, nameof(items));

            using var db = GetConnection();
            using var tr = db.BeginTransaction();
            try
            {
                foreach (var item in items)
                {
                    // The enum is cast to int so the column stores its numeric value.
                    var param = new
                    {
                        item.Id,
                        item.Name,
                        item.Pattern,
                        item.Format,
                        item.TableId,
                        Type = (int)item.Type,
                        item.ViewType,
                        item.Order
                    };
                    if (item.Id == 0)
                    {
                        // INSERT ... SELECT WHERE NOT EXISTS inserts nothing when the same table
                        // already has a field with this name. RETURNING then yields no row, and
                        // ExecuteScalar<long> gives 0.
                        item.Id = db.ExecuteScalar<long>(
                     @" INSERT INTO public.""FlexibleTableFields""  (""ViewType"",""Name"",""Pattern"",""Format"",""TableId"",""Type"", ""Order"")"
                    + @" SELECT :ViewType,:Name,:Pattern,:Format,:TableId,:Type, :Order WHERE NOT EXISTS"
                    + @"(SELECT ""Id"" FROM public.""FlexibleTableFields"" AS c "
                    + @" WHERE c.""Name""=:Name and c.""TableId""=:TableId) RETURNING ""Id"";",
                     param);

                        // A zero id means a name collision; the Conflict exception is caught
                        // below, which rolls back the items already written in this batch.
                        if (item.Id == 0)
                        {
                            throw new ApiException(ApiStatusCode.Conflict, "Ошибка при сохранении динамических таблиц");
                        }
                    }
                    else
                    {
                        // Overwrites every column, TableId and Type included. The affected row
                        // count is not checked, so an unknown Id changes nothing and raises no
                        // error.
                        db.Execute(
                            @"UPDATE public.""FlexibleTableFields"" SET ""Name"" = :Name "
                        + @",""Pattern"" = :Pattern"
                        + @",""Format""=:Format "
                        + @",""TableId"" = :TableId"
                        + @",""ViewType"" = :ViewType	 "
                        + @",""Type"" = :Type, ""Order"" = :Order"
                        + @" WHERE ""Id""=:Id", param);
                    }
                }
                tr.Commit();
            }
            catch (Exception)
            {
                tr.Rollback();
                throw;
            }

            return items;
        }

        /// <summary>
        /// Places a field at a position. First every field of the table whose Order is at least the
        /// target is shifted up by one, then this field gets the target. For example, with orders
        /// 1,2,3 and a target of 2, 2 becomes 3, 3 becomes 4, and the field gets 2. The gap at the
        /// field's old position is not closed.
        /// </summary>
        public void UpdateTableFieldOrder(long id, long tableId, long order)
        {
            string sql =
           "update public.\"FlexibleTableFields\" set \"Order\" = \"Order\" + 1 " +
           "where \"TableId\" = :TableId and \"Order\" >= :Order; " +
           "update public.\"FlexibleTableFields\" set \"Order\" = :Order " +
           "where \"Id\" = :Id;";

            var param = new { Id = id, TableId = tableId, Order = order };

            using var db = GetConnection();
            db.Execute(sql, param);
        }

        /// <summary>
        /// Unlike Save, each update runs on its own without a transaction and leaves TableId and
        /// Type unchanged, so an exception partway leaves the earlier rows updated.
        /// </summary>
        public List<FlexibleTableField> Update(List<FlexibleTableField> items)
        {
            ArgumentNullException.ThrowIfNull(items, nameof(items));

            var sql = "update public.\"FlexibleTableFields\" " +
                          "SET \"Name\" = :Name, \"Pattern\" = :Pattern, \"Format\"=:Format, \"ViewType\" = :ViewType, \"Order\" = :Order " +
                          "where \"Id\" = :Id; ";

            using var db = GetConnection();

            foreach (var item in items)
            {
                var param = new
                {
                    item.Id,
                    item.Name,
                    item.Pattern,
                    item.Format,
                    item.ViewType,
                    item.Order
                };
                db.Execute(sql, param);
            }

            return items;

        }

        public void DeleteByIds(List<long> ids)
        {
            if (!ids.FastAny())
            {
                return;
            }

            // The id list is sent as one array parameter and expanded by unnest, so the same text
            // works for any count. The value tables cleared here are the same six that
            // GetTableByType maps to.
            var sql = "DELETE FROM public.\"FlexibleTableFields\" where \"Id\" IN (SELECT unnest(:ids)); " +
                "DELETE FROM public.\"FlexibleFieldBigInt\" where \"FieldId\" IN (SELECT unnest(:ids)); " +
                "DELETE FROM public.\"FlexibleFieldBit\" where \"FieldId\" IN (SELECT unnest(:ids)); " +
                "DELETE FROM public.\"FlexibleFieldDate\" where \"FieldId\" IN (SELECT unnest(:ids)); " +
                "DELETE FROM public.\"FlexibleFieldFloat\" where \"FieldId\" IN (SELECT unnest(:ids)); " +
                "DELETE FROM public.\"FlexibleFieldInt\" where \"FieldId\" IN (SELECT unnest(:ids)); " +
                "DELETE FROM public.\"FlexibleFieldString\" where \"FieldId\" IN (SELECT unnest(:ids)); ";

            using var db = GetConnection();

            db.Execute(sql, new { ids = ids });
        }
    }
}
