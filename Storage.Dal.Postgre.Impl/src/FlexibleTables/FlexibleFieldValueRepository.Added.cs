using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.FlexibleTables.Entites;

namespace Storage.Dal.Postgre.Impl.FlexibleTables
{
    /// <summary>
    /// Save and Get, which IFlexibleFieldValueRepository declares and FlexibleFieldValueRepository.cs lacks;
    /// the same rules as the SQL Server repository of part 011. Values are kept as text in FlexibleFieldString.
    /// </summary>
    public sealed partial class FlexibleFieldValueRepository
    {
        /// <summary>
        /// Id 0 stores a new value (the new Id is set on it); any other Id replaces the stored value.
        /// </summary>
        public FlexibleFieldValue Save(FlexibleFieldValue item)
        {
            ArgumentNullException.ThrowIfNull(item);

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
                item.Id = connection.ExecuteScalar<long>(
                    @"INSERT INTO public.""FlexibleFieldString"" (""TableId"",""FieldId"",""EntityId"",""Value"") VALUES (:TableId,:FieldId,:EntityId,:Value) RETURNING ""Id""",
                    param, commandType: CommandType.Text);
            }
            else
            {
                connection.Execute(@"UPDATE public.""FlexibleFieldString"" SET ""Value""=:Value WHERE ""Id""=:Id", param, commandType: CommandType.Text);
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
                where.Add(@"v.""TableId""=:tableId");
                parameters.Add("tableId", request.TableId.Value);
            }

            if (request.EntityIds.FastAny())
            {
                where.Add(@"v.""EntityId"" = ANY(:entityIds)");
                parameters.Add("entityIds", request.EntityIds.ToArray());
            }

            if (request.Conditions.FastAny())
            {
                for (var i = 0; i < request.Conditions.Count; i++)
                {
                    where.Add($@"EXISTS (SELECT 1 FROM public.""FlexibleFieldString"" c WHERE c.""EntityId""=v.""EntityId"" AND c.""FieldId""=:conditionField{i} AND c.""Value""=:conditionValue{i})");
                    parameters.Add($"conditionField{i}", request.Conditions[i].FieldId);
                    parameters.Add($"conditionValue{i}", Convert.ToString(request.Conditions[i].Value, CultureInfo.InvariantCulture));
                }
            }

            var sql = @"SELECT v.""Id"",v.""TableId"",v.""FieldId"",v.""EntityId"",v.""Value"" FROM public.""FlexibleFieldString"" v " + SqlHelper.GetWhere(where, " AND ");
            using var connection = GetConnection();
            return connection.Query<FlexibleFieldValue>(sql, parameters, commandType: CommandType.Text).ToList();
        }
    }
}
