/*
 * Reads flexible-field values for a batch of entities from the string-valued field table. It opens
 * a new connection per call on the storage server connection and returns the rows as a list.
 */
using Dapper;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Dal.FlexibleTables.Entites;
using System.Data;

namespace Storage.Server.Dal.Impl.FlexibleTables
{
    public sealed partial class FlexibleFieldValueRepository : RepositoryBase, IFlexibleFieldValueRepository
    {
        public FlexibleFieldValueRepository() : base(ConstsRepositories.StorageServerConnection)
        {
        }

        public List<FlexibleFieldValue> GetByIds(List<long> entityIds)
        {
            var sql = @"SELECT [Id],[TableId],[FieldId],[EntityId],[Value] FROM [dbo].[FlexibleFieldString] WHERE [EntityId] IN @entityIds;";
            using var connection = GetConnection();
            // Dapper expands the entityIds list into an IN list. Every row of any listed entity is
            // returned, so one entity can yield several values and an unknown id yields none.
            var multi = connection.Query<FlexibleFieldValue>
                (sql, new { entityIds }, commandType: CommandType.Text);
            return multi.ToList();
        }
    }
}
