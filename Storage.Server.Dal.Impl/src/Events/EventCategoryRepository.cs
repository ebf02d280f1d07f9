/*
 * Manages per-user event categories. Rows with a null UserId act as templates: Copy reads them
 * through GetPatterns and saves a fresh copy for a given user through Save. Save, the reads and
 * Delete all scope by UserId, and Delete also resets CategoryId to 0 on event details and
 * customizations that pointed at a removed category.
 */
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Events;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Events;

namespace Storage.Server.Dal.Impl.Events
{
    public sealed class EventCategoryRepository : RepositoryBase, IEventCategoryRepository
    {
        public EventCategoryRepository() : base(ConstsRepositories.StorageServerConnection)
        {
        }

        /// <summary>
        /// Every saved category needs a UserId; without one an ArgumentException is thrown before
        /// any SQL runs.
        /// </summary>
        public EventCategory Save(EventCategory data)
        {
            ArgumentNullException.ThrowIfNull(data, nameof(data));

            if (!data.UserId.HasValue)
                throw new ArgumentException("Category must have userId");

            const string insert = @"INSERT INTO [dbo].[EventCategories]
							   ([Name]
						       ,[IconId]
							   ,[Order], [Color],[CustomerId],[UserId])
						 SELECT
							    @Name
							   ,@IconId
							   ,@Order,@Color,@CustomerId,@userId WHERE NOT EXISTS(SELECT top 1 1 FROM [dbo].[EventCategories] as c WHERE c.[Id]=@Id ) ;
			        select @@identity;";

            const string update = @"UPDATE [dbo].[EventCategories]
									  SET [Name]=@Name, [Color]=@Color, [Order]=@Order, [IconId]=@IconId, [CustomerId]=@CustomerId
									  WHERE [Id]=@Id AND [UserId]=@userId;";
            var          prm    = new { data.Id, data.Name, data.Color, data.Order, data.IconId, data.CustomerId, data.UserId };

            using (var connection = GetConnection())
            {
                // Id 0 selects the insert, whose identity is read as int and widened to long;
                // other ids go to the update, which matches Id and UserId together and never
                // changes UserId, so updating another user's category touches no row.
                if (data.Id == 0L)
                    data.Id = (long)connection.ExecuteScalar<int>(insert, prm, commandType: System.Data.CommandType.Text);
                else
                    connection.Execute(update, prm, commandType: System.Data.CommandType.Text);
            }
                
            return data;
        }

        public List<EventCategory> Get(long userId)
        {
            string sql = @"SELECT [Id], [Name], [Color], [Order], [IconId], [Timestamp], [CustomerId], [UserId]
								FROM [dbo].[EventCategories]
								WHERE [UserId]=@userId
								ORDER BY [Id]";

            var prm = new { userId };
            using (var connection = GetConnection())
            {
                return connection.Query<EventCategory>(sql, prm, buffered: true, commandType: System.Data.CommandType.Text).ToList();
            }
        }

        /// <summary>
        /// Returns null when no category has that Id for that user.
        /// </summary>
        public EventCategory Get(long id, long userId)
        {
            string query = @"SELECT [Id]
						  ,[Name]
						  ,[Order]
						  ,[IconId] ,[Color]
						  ,[Timestamp],[CustomerId],[UserId]
					  FROM [dbo].[EventCategories] with(nolock) WHERE [Id]=@id AND [UserId]=@userId";

            using (var connection = GetConnection())
            {
                return connection.Query<EventCategory>(query, new { id, userId }, buffered: true, commandType: System.Data.CommandType.Text).FirstOrDefault();
            }
        }

        public void Delete(long categoryId, long userId)
        {
            string sql = @"DELETE FROM [dbo].[EventCategories] WHERE [Id]=@id AND [UserId]=@userId;
IF @@ROWCOUNT > 0 BEGIN
";

            // Events that used the deleted category are set to CategoryId 0; these updates run
            // only when the delete removed a row for this user.
            sql += @"UPDATE [dbo].[EventDetails] SET [CategoryId]=0 WHERE [CategoryId]=@id;
";
            sql += @"UPDATE [dbo].[EventCustomization] SET [CategoryId]=0 WHERE [CategoryId]=@id ;
END;
";

            // The single @id parameter is shared by the delete and both CategoryId resets.
            var prm = new { id = categoryId, userId };
            using (var connection = GetConnection())
            {
                connection.Execute(sql, prm);
            }
        }

        /// <summary>
        /// Each template becomes a new category with Id 0, so Save inserts it; CustomerId is not
        /// carried over. With three templates, every call adds three rows for the user.
        /// </summary>
        public void Copy(User user)
        {
            ArgumentNullException.ThrowIfNull(user, nameof(user));

            List<EventCategory> patterns = GetPatterns();
            foreach (var pattern in patterns)
            {
                pattern.UserId = user.Id;
                Save(new EventCategory
                    {
                        UserId  = user.Id, Color = pattern.Color, IconId = pattern.IconId, Name = pattern.Name,
                        Order   = pattern.Order
                    }
                );
            }
        }

        /// <summary>
        /// Templates are the rows with a null UserId; Id is not selected, so each returned object
        /// keeps Id 0.
        /// </summary>
        private List<EventCategory> GetPatterns()
        {
            string sql = @"SELECT [Name], [Color], [Order], [IconId], [Timestamp], [UserId] FROM [dbo].[EventCategories] WHERE [UserId] IS NULL;";

            using (var connection = GetConnection())
            {
                return connection.Query<EventCategory>(sql, buffered: true).ToList();
            }
        }
    }
}
