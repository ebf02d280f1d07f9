using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Entities;
using Storage.Server.Dal.Groups;

namespace Storage.Server.Dal.Impl.Groups
{
	/// <summary>
	/// User-owned groups and their membership rows in GroupEntityRelations, on SQL Server.
	/// </summary>
	public sealed class GroupRepository : RepositoryBase, IGroupRepository
	{
		/// <summary>
		/// Every group read; the conditions of GetConditions rely on the alias g.
		/// </summary>
		private const string Select = @"SELECT g.[Color], g.[Id], g.[OwnerId], g.[Name], g.[EntityType], g.[CustomerId], g.[ParentId], g.[CreatedAt], g.[ChangedAt], g.[Uid]
										FROM [dbo].[Groups] g with(nolock)";

		public GroupRepository() : base(ConstsRepositories.StorageServerConnection)
		{
		}

		/// <summary>
		/// The group's ChangedAt moves even when the relation was not there.
		/// </summary>
		public void RemoveRelation(long groupId, long entityId)
		{
			using var connection = GetConnection();
			connection.Execute(@"DELETE FROM [dbo].[GroupEntityRelations] WHERE [GroupId] = @groupId AND [EntityId] = @entityId;
								UPDATE [dbo].[Groups] SET [ChangedAt] = GETUTCDATE() WHERE [Id] = @groupId;", new { groupId, entityId });
		}

		/// <summary>
		/// An existing pair is not added again; ChangedAt moves all the same.
		/// </summary>
		public void AddRelation(long groupId, long entityId)
		{
			using var connection = GetConnection();
			connection.Execute(@"INSERT INTO [dbo].[GroupEntityRelations] ([GroupId], [EntityId])
								SELECT @groupId, @entityId WHERE NOT EXISTS (SELECT 1 FROM [dbo].[GroupEntityRelations] ger WHERE ger.[GroupId] = @groupId AND ger.[EntityId] = @entityId);
								UPDATE [dbo].[Groups] SET [ChangedAt] = GETUTCDATE() WHERE [Id] = @groupId;", new { groupId, entityId });
		}

		public void Delete(long id)
		{
			using var connection = GetConnection();
			connection.Execute(@"DELETE FROM [dbo].[Groups] WHERE [Id] = @id;
								DELETE FROM [dbo].[GroupEntityRelations] WHERE [GroupId] = @id;", new { id });
		}

		public List<long> GetRelations(long groupId)
		{
			using var connection = GetConnection();
			return connection.Query<long>(@"SELECT [EntityId] FROM [dbo].[GroupEntityRelations] with(nolock) WHERE [GroupId] = @groupId", new { groupId }).ToList();
		}

		/// <summary>
		/// Empty for no group ids; entity ids narrow the result when given.
		/// </summary>
		public List<GroupRelation> GetRelations(ICollection<long> groupIds, ICollection<long> entityIds = null)
		{
			if (!groupIds.FastAny())
			{
				return new List<GroupRelation>(0);
			}

			var cond = new List<string> { @"[GroupId] IN (SELECT [Id] FROM @GroupIds)" };
			var p = new DynamicParameters();
			p.Add("@GroupIds", groupIds.ToLongIds(x => x));
			if (entityIds.FastAny())
			{
				cond.Add(@"[EntityId] IN (SELECT [Id] FROM @EntityIds)");
				p.Add("@EntityIds", entityIds.ToLongIds(x => x));
			}

			using var connection = GetConnection();
			return connection.Query<GroupRelation>($@"SELECT [GroupId], [EntityId] FROM [dbo].[GroupEntityRelations] with(nolock) {SqlHelper.GetWhere(cond)}", p).ToList();
		}

		/// <summary>
		/// Id 0 inserts (with a new Uid when none is given) and writes the new Id back; otherwise only Color and Name change.
		/// </summary>
		public GroupEntity Save(GroupEntity item)
		{
			ArgumentNullException.ThrowIfNull(item, nameof(item));
			if (string.IsNullOrWhiteSpace(item.Uid))
			{
				item.Uid = Guid.NewGuid().ToString();
			}

			var param = new
			{
				item.Name,
				item.Id,
				item.Uid,
				item.CustomerId,
				item.ParentId,
				EntityType = (int)item.EntityType,
				item.OwnerId,
				item.Color
			};

			using var connection = GetConnection();
			if (item.Id == 0)
			{
				item.Id = connection.ExecuteScalar<long>(@"INSERT INTO [dbo].[Groups] ([Uid], [Color], [OwnerId], [Name], [EntityType], [CustomerId], [ParentId])
														OUTPUT INSERTED.[Id]
														VALUES (@Uid, @Color, @OwnerId, @Name, @EntityType, @CustomerId, @ParentId)", param);
			}
			else
			{
				connection.Execute(@"UPDATE [dbo].[Groups] SET [Color] = @Color, [Name] = @Name WHERE [Id] = @Id", param);
			}

			return item;
		}

		public List<GroupEntity> Get(GroupRequest request)
		{
			ArgumentNullException.ThrowIfNull(request, nameof(request));

			var p = new DynamicParameters();
			var cond = GetConditions(request, p);
			using var connection = GetConnection();
			return connection.Query<GroupEntity>(Select + " " + SqlHelper.GetWhere(cond), p).ToList();
		}

		/// <summary>
		/// Every group of the customer; the entity type is the TypeId the caller filters by (as in 005).
		/// </summary>
		public List<GroupEntity> Get(long customerId)
		{
			using var connection = GetConnection();
			return connection.Query<GroupEntity>(
				@"SELECT g.[Color], g.[Id], g.[OwnerId], g.[Name], g.[EntityType], g.[EntityType] AS [TypeId], g.[CustomerId], g.[ParentId], g.[CreatedAt], g.[ChangedAt], g.[Uid]
				  FROM [dbo].[Groups] g with(nolock) WHERE g.[CustomerId] = @CustomerId",
				new { CustomerId = customerId }).ToList();
		}

		public List<GroupEntity> GetByOwnerId(long userId)
		{
			using var connection = GetConnection();
			return connection.Query<GroupEntity>(Select + @" WHERE g.[OwnerId] = @OwnerId", new { OwnerId = userId }).ToList();
		}

		/// <summary>
		/// Relations per group of the request's ids; groups without relations are absent, and for contacts only
		/// relations to existing contacts count.
		/// </summary>
		public List<Counters> GetCount(GroupRequest request)
		{
			ArgumentNullException.ThrowIfNull(request, nameof(request));

			if (!request.Ids.FastAny())
			{
				return new List<Counters>(0);
			}

			var p = new DynamicParameters();
			var cond = GetConditions(request, p);
			if (request.EntityTypes == EntityTypes.Contact)
			{
				cond.Add(@"EXISTS (SELECT 1 FROM [dbo].[Contacts] c with(nolock) WHERE c.[Id] = ge.[EntityId])");
			}

			using var connection = GetConnection();
			return connection.Query<Counters>($@"SELECT ge.[GroupId] AS [Id], COUNT(ge.[GroupId]) AS [TotalCount]
												FROM [dbo].[GroupEntityRelations] ge with(nolock)
												INNER JOIN [dbo].[Groups] g with(nolock) ON g.[Id] = ge.[GroupId]
												{SqlHelper.GetWhere(cond)} GROUP BY ge.[GroupId]", p).ToList();
		}

		/// <summary>
		/// The owner's groups, or the listed ones (with DoNotConcat: the owner's among the listed ones), of the
		/// entities, entity type and name part when given.
		/// </summary>
		private static List<string> GetConditions(GroupRequest request, DynamicParameters p)
		{
			var cond = new List<string>();
			var or = new List<string> { @"g.[OwnerId] = @OwnerId" };
			p.Add("@OwnerId", request.User.Id);

			if (request.Ids.FastAny())
			{
				p.Add("@Ids", request.Ids.ToLongIds(x => x));
				if (request.DoNotConcat)
				{
					cond.Add(@"g.[Id] IN (SELECT [Id] FROM @Ids)");
				}
				else
				{
					or.Add(@"g.[Id] IN (SELECT [Id] FROM @Ids)");
				}
			}

			cond.Add("(" + string.Join(" OR ", or) + ")");

			if (request.EntityIds.FastAny())
			{
				cond.Add(@"EXISTS (SELECT 1 FROM [dbo].[GroupEntityRelations] ger with(nolock) WHERE ger.[GroupId] = g.[Id] AND ger.[EntityId] IN (SELECT [Id] FROM @EntityIds))");
				p.Add("@EntityIds", request.EntityIds.ToLongIds(x => x));
			}

			if (request.EntityTypes != null)
			{
				cond.Add(@"g.[EntityType] = @EntityType");
				p.Add("@EntityType", (int)request.EntityTypes);
			}

			if (!string.IsNullOrWhiteSpace(request.Like))
			{
				p.Add("@like", "%" + request.Like + "%");
				cond.Add(@"g.[Name] LIKE @like");
			}

			return cond;
		}

		public List<GroupEntity> GetByIds(ICollection<long> ids)
		{
			if (!ids.FastAny())
			{
				return new List<GroupEntity>();
			}

			using var connection = GetConnection();
			return connection.Query<GroupEntity>(Select + @" WHERE g.[Id] IN (SELECT [Id] FROM @Ids)", new { Ids = ids.ToLongIds(x => x) }).ToList();
		}
	}
}
