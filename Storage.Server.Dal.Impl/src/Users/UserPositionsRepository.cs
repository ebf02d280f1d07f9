/*
 * Reads and writes user positions, each a title and a manager link, in the UserPositions table
 * through Dapper. Each method opens its own connection from the base class and disposes it on
 * return. Save reuses that one connection for a whole batch of items. All reads share the Select
 * text, which adds the manager's full name and the user's customer; each read appends its own
 * WHERE clause.
 */
using Dapper;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Core.Entites;
using Storage.Server.Dal.Users;

namespace Storage.Server.Dal.Impl.Users
{
	/// <summary>
	/// User positions (title and manager) on SQL Server.
	/// </summary>
	public sealed class UserPositionsRepository : RepositoryBase, IUserPositionsRepository
	{
		/// <summary>
		/// Positions with the manager's full name and the user's customer; the inner join drops positions whose user is missing.
		/// </summary>
		private const string Select = @"SELECT up.[Id], up.[UserId], up.[Position], up.[ParentUserId], c.[FullName] AS ParentUserIdName, ou.[CustomerId]
										FROM [dbo].[UserPositions] up with(nolock)
										JOIN [dbo].[Users] ou with(nolock) ON up.[UserId] = ou.[Id]
										LEFT JOIN [dbo].[Users] u with(nolock) ON u.[Id] = up.[ParentUserId]
										LEFT JOIN [dbo].[Contacts] c with(nolock) ON u.[ContactId] = c.[Id]";

		public UserPositionsRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// Id 0 inserts (the new id is written back), any other id updates; each item on its own, with no transaction.
		/// </summary>
		public ICollection<UserPositionItem> Save(ICollection<UserPositionItem> positions)
		{
			// A null collection is passed straight back, and an empty one is returned without
			// opening a connection.
			if (positions is null)
				return null;

			if (!positions.FastAny())
				return positions;

			using var connection = GetConnection();
			foreach (var position in positions)
			{
				if (position.Id == 0)
				{
					// OUTPUT INSERTED.[Id] returns the new key in the same statement, so the
					// caller's item carries its database id afterwards.
					position.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[UserPositions] ([UserId], [Position], [ParentUserId]) OUTPUT INSERTED.[Id] VALUES (@UserId, @Position, @ParentUserId)",
						new { position.UserId, position.Position, position.ParentUserId });
				}
				else
				{
					connection.Execute(@"UPDATE [dbo].[UserPositions] SET [UserId] = @UserId, [Position] = @Position, [ParentUserId] = @ParentUserId WHERE [Id] = @Id",
						new { position.UserId, position.Position, position.ParentUserId, position.Id });
				}
			}

			return positions;
		}

		public IEnumerable<UserPositionItem> AllPositions()
		{
			using var connection = GetConnection();
			// The rows are copied into a list before the using statement disposes the connection.
			return connection.Query<UserPositionItem>(Select).ToList();
		}

		public void Delete(ICollection<long> ids)
		{
			// An empty id list ends the call without a query.
			if (!ids.FastAny())
			{
				return;
			}

			using var connection = GetConnection();
			// All ids travel as one parameter that the SQL reads as a table with an Id column, so
			// the statement text is the same for any number of ids.
			connection.Execute(@"DELETE FROM [dbo].[UserPositions] WHERE [Id] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.ToLongIds(x => x) });
		}

		public IEnumerable<UserPositionItem> GetByUser(long userId)
		{
			using var connection = GetConnection();
			return connection.Query<UserPositionItem>(Select + @" WHERE up.[UserId] = @userId", new { userId }).ToList();
		}

		public IEnumerable<UserPositionItem> GetByUser(ICollection<long> userIds)
		{
			// An empty list of users gives an empty result without a query.
			if (!userIds.FastAny())
				return new List<UserPositionItem>(0);

			using var connection = GetConnection();
			return connection.Query<UserPositionItem>(Select + @" WHERE up.[UserId] IN (SELECT [Id] FROM @UserIds)", new { UserIds = userIds.ToLongIds(x => x) }).ToList();
		}

		/// <summary>
		/// Writes Position and ParentUserId only.
		/// </summary>
		public UserPositionItem Update(UserPositionItem position)
		{
			ArgumentNullException.ThrowIfNull(position);

			using var connection = GetConnection();
			// Unlike the update in Save, this statement leaves UserId unchanged.
			connection.Execute(@"UPDATE [dbo].[UserPositions] SET [Position] = @Position, [ParentUserId] = @ParentUserId WHERE [Id] = @Id",
				new { position.Position, position.ParentUserId, position.Id });
			return position;
		}

		public void UpdateManager(ICollection<long> userIds, long managerId)
		{
			using var connection = GetConnection();
			// Every position of each listed user gets the new manager, including users who hold
			// several positions.
			connection.Execute(@"UPDATE [dbo].[UserPositions] SET [ParentUserId] = @managerId WHERE [UserId] IN (SELECT [Id] FROM @UserIds)",
				new { managerId, UserIds = userIds.ToLongIds(x => x) });
		}
	}
}
