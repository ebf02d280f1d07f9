/*
 * Reads entity field values for a set of entity ids with one Dapper query over the connection that
 * the base class supplies. The lookup reads only the string-typed field table.
 */
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Dal.FlexibleTables.Entites;
using System.Collections.Generic;
using System.Data;
using System.Linq;


namespace Storage.Dal.Postgre.Impl.FlexibleTables
{
    public sealed partial class FlexibleFieldValueRepository : RepositoryBase, IFlexibleFieldValueRepository
    {
        public FlexibleFieldValueRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

        public List<FlexibleFieldValue> GetByIds(List<long> entityIds)
        {
            // An empty list returns early without a query, because joining no ids would leave an
            // empty IN () list, which is not valid SQL.
            if (entityIds.Count == 0)
                return new List<FlexibleFieldValue>();
            // The ids are joined as comma-separated text into the IN list, so ids 3 and 8 give IN
            // (3,8).
            string query = @"SELECT ""Id"",""TableId"",""FieldId"",""EntityId"",""Value"" FROM public.""FlexibleFieldString"" WHERE ""EntityId"" IN (" + string.Join(",", entityIds) + ");";
            using var cn = GetConnection();
            var res = cn.Query<FlexibleFieldValue>(query, commandType: CommandType.Text).ToList();
            return res;
        }
    }
}
