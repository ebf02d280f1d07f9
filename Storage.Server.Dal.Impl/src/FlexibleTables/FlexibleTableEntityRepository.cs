/*
 * Inserts flexible table entity rows one at a time and writes each generated identity back onto
 * the caller's objects.
 */
using Dapper;
using Storage.Server.Dal.FlexibleTables;
using Storage.Server.Dal.FlexibleTables.Entites;
using System.Data;


namespace Storage.Server.Dal.Impl.FlexibleTables
{
    public sealed partial class FlexibleTableEntityRepository : RepositoryBase, IFlexibleTableEntityRepository
    {
        public FlexibleTableEntityRepository() : base(ConstsRepositories.StorageServerConnection)
        {
        }

        public List<FlexibleTableEntity> Save(List<FlexibleTableEntity> items)
        {
            ArgumentNullException.ThrowIfNull(items, nameof(items));
            using var connection = GetConnection();
            foreach (var item in items)
            {
                // One round trip per item. @@IDENTITY is read right after the insert on the same
                // connection, so the returned list is the input list with its Ids filled in.
                item.Id = connection.ExecuteScalar<long>(" INSERT INTO [dbo].[FlexibleTableEntity]  ([TableId]) SELECT @TableId select @@IDENTITY", new { item.TableId }, commandType: CommandType.Text);
            }
            return items;
        }
    }
}
