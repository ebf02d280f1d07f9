/*
 * Reads the ids of one user's favourite entities of a single type from the favourites table and
 * returns them as an array, taking no shared locks while reading.
 */
using Dapper;
using Storage.Server.Contracts;

namespace Storage.Server.Dal.Impl.Favorites
{
	public sealed partial class UserFavoriteRepository
	{
		/// <summary>
		/// Ids of the user's favourite entities of one type.
		/// </summary>
		public ICollection<long> GetIds(long userId, EntityTypes type)
		{
			const string query = @"SELECT [EntityId] FROM [dbo].[UserFavorites] with(nolock) where [UserId]=@userId AND [Type]=@type";
			using (var connection = GetConnection())
			{
				return connection.Query<long>(query, new
				{
					userId,
					type
				}, commandType: System.Data.CommandType.Text).ToArray();
			}
		}
	}
}
