/*
 * Stores and queries projects, their sibling ordering and parent tree, and the per-entity status
 * types in PostgreSQL through Dapper. Each method opens its own connection from the base class and
 * disposes it on return. Projects form a tree through ParentId: the recursive CTE methods walk it
 * down to descendants or up to ancestors and roots, while the ordering methods shift the Order
 * values of projects under one parent. Status types are saved one at a time, each in its own
 * transaction, after a shared base status row for the same name and type is found or created. Only
 * that status Save uses an explicit transaction; the other multi-statement methods send all their
 * statements as one command.
 */
using System.Data;
using System.Text.Json;
using Dapper;
using Npgsql;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;
using Storage.Server.Dal.Projects;
using Storage.Server.Dal.Projects.Entities;

namespace Storage.Dal.Postgre.Impl.Projects;

public sealed class ProjectRepository : RepositoryBase, IProjectRepository
{
	/// <summary>
	/// The alias entity lets WHERE fragments built by callers refer to entity."Id", entity."Key"
	/// and so on.
	/// </summary>
	private const string Select =
		@"SELECT  ""Id"",""Updated"",""State"",""Flags"",""IconId"",""Order"",""Description"",""ParentId"",""Name"",""Key"",""CustomerId"",""ImageId"",""OwnerId"",""Type"",""Color"",""TemplateId"",""Status"",""ExternalId"", ""Timestamp"",""DeleteUserId"" FROM public.""Projects"" entity  ";

	/// <summary>
	/// The LEFT JOIN keeps projects that have no favorite row, and IsFavorite is false for them. A
	/// query built on this text must bind :entityType and :userId.
	/// </summary>
	private const string SelectWithFavorite =
		@"SELECT  entity.""Id"",entity.""Updated"",entity.""State"",entity.""Flags"",entity.""IconId"",entity.""Order"",entity.""Description"",entity.""ParentId"",entity.""Name"",entity.""Key"",entity.""CustomerId"",entity.""ImageId"",entity.""OwnerId"",entity.""Type"",entity.""Color"",entity.""TemplateId"",entity.""Status"",entity.""ExternalId"", entity.""Timestamp"",entity.""DeleteUserId"", (favor.""EntityId"" IS NOT NULL) AS ""IsFavorite"" FROM public.""Projects"" entity  LEFT JOIN public.""UserFavorites"" favor ON favor.""EntityId"" = entity.""Id"" AND favor.""Type"" = :entityType AND favor.""UserId"" = :userId ";

	private const string SelectStatuses =
		@"SELECT ""Id"",""Name"", ""Color"", ""Order"", ""Icon"",""ImageId"", ""EntityId"", ""EntityType"",""Type"",""PatternId"", ""IsDeleted"", ""IsDefault"" FROM public.""ProjectStatuses""";


	public ProjectRepository(IConnectionProvider connectionProvider) : base(connectionProvider,
		ConstsRepositories.StorageServerConnection)
	{
	}

	/// <summary>
	/// The maximum is taken over every project, not only over the siblings under one parent.
	/// </summary>
	public long GetNextOrder()
	{
		using var connection = GetConnection();

		return connection.ExecuteScalar<long>(
			@"SELECT MAX(""Order"") FROM public.""Projects""",
			commandType: CommandType.Text
		);
	}

	/// <summary>
	/// Returns true when a project other than id, under the same parent, already holds this Order.
	/// Root projects need the separate IS NULL branch because ParentId = NULL never matches in SQL.
	/// </summary>
	public bool HasSiblingWithOrder(long id, long? parentId, long order)
	{
		using var connection = GetConnection();
		var @param = new DynamicParameters();
		@param.Add("id", id);
		// The explicit Int64 type lets a null parentId still be bound as a typed parameter for the
		// :parentId IS NULL test.
		@param.Add("parentId", parentId, DbType.Int64);
		@param.Add("order", order);


		return connection.ExecuteScalar<bool>(
			@"SELECT EXISTS(SELECT 1 FROM public.""Projects"" WHERE ""Id""<>:id AND ""Order""=:order AND ((:parentId IS NULL AND ""ParentId"" IS NULL) OR ""ParentId""=:parentId));",
			param, commandType: CommandType.Text
		);
	}

	/// <summary>
	/// Builds a batch of UPDATEs and runs it as one command. Example: moving a project from parent
	/// 5 at Order 3 to parent 7 at Order 1 first lowers every sibling in 5 above Order 3 by one. It
	/// then raises every sibling in 7 at Order 1 or higher by one, and last sets the project to
	/// Order 1 under parent 7.
	/// </summary>
	public void UpdateOrder(UpdateOrderRequest request)
	{
		ArgumentNullException.ThrowIfNull(request);

		using var connection = GetConnection();

		var listSql = new List<string>();

		var @parameters = new DynamicParameters();
		@parameters.Add("id", request.Id);
		@parameters.Add("newOrder", request.NewOrder);
		@parameters.Add("newParentId", request.NewParentId);

		// Equals compares the nullable values, so two null parents count as the same parent. A
		// move within one parent therefore closes no gap and only shifts the siblings at or after
		// NewOrder.
		if (!Equals(request.ParentId, request.NewParentId))
		{
			@parameters.Add("currentParentId", request.ParentId);

			// The subquery reads the project's current Order. This statement must therefore run
			// before the final UPDATE overwrites that Order.
			if (request.ParentId.HasValue)
			{
				listSql.Add(
					@"UPDATE public.""Projects"" SET ""Order""=""Order""-1 WHERE ""ParentId""=@currentParentId AND ""Order"">(SELECT ""Order"" FROM public.""Projects"" WHERE ""Id""=@id);"
				);
			}
			else
			{
				listSql.Add(
					@"UPDATE public.""Projects"" SET ""Order""=""Order""-1 WHERE ""ParentId"" IS NULL AND ""Order"">(SELECT ""Order"" FROM public.""Projects"" WHERE ""Id""=@id);"
				);
			}
		}

		// A null NewParentId means the project moves to the root level, which needs IS NULL
		// instead of equality.
		if (request.NewParentId.HasValue)
		{
			listSql.Add(
				@"UPDATE public.""Projects"" SET ""Order""=""Order""+1 WHERE ""ParentId""=@newParentId AND ""Order"">=@newOrder AND ""Id""<>@id;"
			);
		}
		else
		{
			listSql.Add(
				@"UPDATE public.""Projects"" SET ""Order""=""Order""+1 WHERE ""ParentId"" IS NULL AND ""Order"">=@newOrder AND ""Id""<>@id;"
			);
		}

		if (request.State.HasValue)
		{
			@parameters.Add("newState", request.State.Value);
			listSql.Add(@"UPDATE public.""Projects"" SET ""State""=@newState WHERE ""Id""=@id;");
		}


		// This statement stays last so the earlier shifts still see the old Order and can exclude
		// the moved row by Id.
		listSql.Add(@"UPDATE public.""Projects"" SET ""Order""=@newOrder, ""ParentId""=@newParentId WHERE ""Id""=@id;");

		var sql = string.Join(" ", listSql);

		var r = connection.Execute(sql, @parameters, commandType: CommandType.Text);
	}

	/// <summary>
	/// Returns only direct children. An empty input returns early because an empty IN () list is
	/// not valid SQL.
	/// </summary>
	public List<Project> GetChildren(ICollection<long> ids)
	{
		if (!ids.FastAny()) return new List<Project>();

		var where = SqlHelper.GetWhere(new List<string> { @$"entity.""ParentId"" IN ({string.Join(",", ids)})" });
		var sql = @$"{Select} {where}";

		using var connection = GetConnection();

		return connection.Query<Project>(sql, commandType: CommandType.Text).ToList();
	}

	/// <summary>
	/// The anchor selects the direct children of ids, and each recursive step adds the next level
	/// down. The result holds every descendant but not the given ids themselves. Because of UNION
	/// ALL, passing both a parent and its child yields the grandchild twice.
	/// </summary>
	public List<long> GetRecursiveChildren(ICollection<long> ids)
	{
		if (!ids.FastAny()) return new List<long>();

		var where = SqlHelper.GetWhere(new List<string>() { @$"entity.""ParentId"" IN ({string.Join(",", ids)})" });
		var sql =
			$"WITH RECURSIVE project_tree AS (" +
			$" SELECT \"Id\" " +
			$" FROM public.\"Projects\" entity " +
			$" {where} " +
			$" UNION ALL " +
			$" SELECT child.\"Id\" " +
			$" FROM public.\"Projects\" child " +
			$" JOIN project_tree parent ON child.\"ParentId\" = parent.\"Id\") " +
			$" SELECT \"Id\" FROM project_tree;";

		using var connection = GetConnection();

		return connection.Query<long>(sql, commandType: CommandType.Text).ToList();
	}

	/// <summary>
	/// Walks up through ParentId to the row that has no parent. Only Id is selected, so the other
	/// properties of the returned Project keep their defaults. QueryFirst throws when no row is
	/// found, for example for an unknown id.
	/// </summary>
	public Project GetRoot(long id)
	{
		var sql =
			"WITH RECURSIVE project_path AS ( SELECT \"Id\", \"ParentId\"  FROM public.\"Projects\"  WHERE \"Id\" = :Id  UNION ALL  SELECT p.\"Id\", p.\"ParentId\"  FROM public.\"Projects\" p  JOIN project_path child ON child.\"ParentId\" = p.\"Id\")  SELECT \"Id\"  FROM project_path  WHERE \"ParentId\" IS NULL  LIMIT 1;";
		using var connection = GetConnection();

		return connection.QueryFirst<Project>(sql, new { Id = id }, commandType: CommandType.Text);
	}

	/// <summary>
	/// Removes the project row and the rows keyed by its id in task types, statuses of EntityType
	/// 38 and flexible table links. Child projects are not touched.
	/// </summary>
	public void Delete(long id)
	{
		var where = SqlHelper.GetWhere(new List<string>() { "\"Id\"=:id" });
		var sql =
			@$"DELETE FROM public.""Projects"" {where} ; " +
			@$" DELETE FROM public.""ProjectTaskTypes"" WHERE ""ProjectId""=:id; " +
			@$" DELETE FROM public.""ProjectStatuses"" WHERE ""EntityType"" = 38 and ""EntityId""=:id; " +
			@$" DELETE FROM public.""ProjectFlexibleTableLinks"" WHERE ""ProjectId""=:id; ";

		using var connection = GetConnection();
		var r = connection.ExecuteScalar(sql, new { id }, commandType: CommandType.Text);
	}

	public List<Project> GetByIds(ICollection<long> ids)
	{
		if (!ids.FastAny()) return new List<Project>();

		var where = SqlHelper.GetWhere(new List<string> { @$"entity.""Id"" IN ({string.Join(",", ids)})" });
		var sql = @$"{Select} {where}";

		using var connection = GetConnection();
		return connection.Query<Project>(sql, commandType: CommandType.Text).ToList();
	}

	/// <summary>
	/// The ids are bound as an array and expanded with unnest. UNION drops repeated rows, so a
	/// shared ancestor is visited once. Example: ids {5,6}, both under 2, which is under 1, give 5,
	/// 6, 2 and 1 in no fixed order. Ids that are not in the table are dropped.
	/// </summary>
	public List<long> GetDistinctWithParents(ICollection<long> ids)
	{
		if (!ids.FastAny()) return new List<long>();

		var sql =
			@$"
				WITH RECURSIVE hierarchy AS (
								SELECT ""Id"", ""ParentId""
								FROM public.""Projects""
								WHERE ""Id"" IN(SELECT unnest(:ids))

								UNION

								SELECT parent.""Id"", parent.""ParentId""
								FROM public.""Projects"" parent
								INNER JOIN hierarchy child ON child.""ParentId"" = parent.""Id""
				)
				SELECT DISTINCT ""Id""
				FROM hierarchy
				WHERE ""Id"" IS NOT NULL;";

		using var connection = GetConnection();
		return connection.Query<long>(sql, new { ids = ids.ToArray() }).ToList();
	}

	/// <summary>
	/// Returns null when no project has the key, or the first row read when several do.
	/// </summary>
	public Project Get(string key)
	{
		var where = SqlHelper.GetWhere(new List<string> { @$"entity.""Key""=:key" });
		var sql = @$"{Select} {where}";

		using var connection = GetConnection();
		return connection.Query<Project>(sql, new { key }, commandType: CommandType.Text).FirstOrDefault();
	}

	/// <summary>
	/// The conditions are joined with OR, so the result holds projects owned by the user plus
	/// projects listed in ids. The same id also selects which favorites mark IsFavorite.
	/// </summary>
	public List<Project> GetByUserId(long id, ICollection<long> ids)
	{
		var whereRaw = new List<string>();
		whereRaw.Add($@"entity.""OwnerId""={id}");

		if (ids.FastAny())
		{
			whereRaw.Add($@"entity.""Id"" IN (SELECT unnest(:ids))");
		}

		var where = SqlHelper.GetWhere(whereRaw, " OR ");

		var sql = @$"{SelectWithFavorite} {where}";

		using var connection = GetConnection();
		return connection.Query<Project>(sql, new { ids, userId = id, entityType = (int)EntityTypes.Project },
			commandType: CommandType.Text).ToList();
	}

	/// <summary>
	/// Id 0 means insert, and any other Id means update. The update writes neither OwnerId nor
	/// Type, so those stay as first inserted.
	/// </summary>
	public Project Save(Project item)
	{
		ArgumentNullException.ThrowIfNull(item);

		// NOT EXISTS skips the insert when the Key is already used. RETURNING then yields no row,
		// and item.Id stays 0.
		var insertSql =
			@"INSERT INTO public.""Projects""(""State"",""Flags"",""IconId"",""Description"",""ParentId"",""Name"",""Key"",""CustomerId"",""ImageId"",""OwnerId"",""Type"",""Color"",""TemplateId"",""Status"",""ExternalId"",""Order"",""RootProjectId"") SELECT :State,:Flags,:IconId,:Description,:ParentId,:Name,:Key,:CustomerId,:ImageId,:OwnerId,:Type,:Color,:TemplateId,:Status,:ExternalId,:Order, :RootProjectId " +
			$" WHERE NOT EXISTS(SELECT p.\"Id\" FROM public.\"Projects\" as p WHERE p.\"Key\"=:Key) " +
			$" RETURNING \"Id\";";

		var updateSql =
			"UPDATE public.\"Projects\"" +
			"SET \"ParentId\"=:ParentId,\"State\"=:State, \"Flags\"=:Flags,\"Order\"=:Order,\"IconId\"=:IconId,\"Description\"=:Description,\"Name\" = :Name,\"Key\" = :Key,\"CustomerId\" = :CustomerId,\"Color\"=:Color,\"ImageId\" =:ImageId,\"TemplateId\"=:TemplateId,\"Status\"=:Status,\"ExternalId\"=:ExternalId, \"RootProjectId\" = :RootProjectId  " +
			"WHERE \"Id\"=:Id";

		var sp = new
		{
			item.State,
			item.Flags,
			item.IconId,
			item.Description,
			item.Id,
			item.ImageId,
			item.Name,
			item.CustomerId,
			item.Key,
			item.OwnerId,
			item.Color,
			item.Type,
			item.Status,
			item.TemplateId,
			item.ExternalId,
			item.ParentId,
			item.Order,
			item.RootProjectId

		};

		using var connection = GetConnection();
		if (item.Id == 0)
		{
			item.Id = connection.ExecuteScalar<long>(insertSql, sp, commandType: CommandType.Text);
		}
		else
		{
			connection.Execute(updateSql, sp, commandType: CommandType.Text);
		}

		return item;
	}

	/// <summary>
	/// The UPDATE increments and returns MaxId in a single statement, so callers running at the
	/// same time on the same project get distinct values.
	/// </summary>
	public long GetNextId(long id)
	{
		var @param = new { Id = id };

		using var connection = GetConnection();
		return connection.ExecuteScalar<long>(
			@"UPDATE public.""Projects"" a SET ""MaxId"" = ""MaxId""+1 WHERE ""Id""=:Id RETURNING a.""MaxId"";", @param,
			commandType: CommandType.Text);
	}

	/// <summary>
	/// Only ever raises MaxId. COALESCE treats a null MaxId as 0. Example: value 5 over null sets
	/// 5, while value 3 over 7 leaves 7.
	/// </summary>
	public void EnsureMaxId(long id, long value)
	{
		const string sql =
			@"UPDATE public.""Projects"" SET ""MaxId"" = :value WHERE ""Id"" = :id AND COALESCE(""MaxId"", 0) < :value;";

		var @param = new { Id = id, value };

		using var connection = GetConnection();
		connection.Execute(sql, @param, commandType: CommandType.Text);
	}

	/// <summary>
	/// With isDeleted false only live rows are returned, and with true the deleted filter is
	/// dropped so all rows come back. isDefault false and a null type add no filter at all.
	/// </summary>
	public List<ProjectStatusType> GetStatusTypes(ICollection<long> entityIds, EntityTypes entityType,
		bool isDeleted = false, bool isDefault = false, int? type = default)
	{
		if (!entityIds.FastAny()) return new List<ProjectStatusType>();

		var entityIdsStr = string.Join(",", entityIds);
		var whereRaw = new List<string>();
		whereRaw.Add($@"""EntityId"" in ({entityIdsStr})");
		whereRaw.Add($@"""EntityType""={(int)entityType}");
		if (!isDeleted)
		{
			// The bool is interpolated as False, which PostgreSQL accepts as a boolean literal.
			whereRaw.Add($@"""IsDeleted"" = {isDeleted}");
		}

		if (isDefault)
		{
			whereRaw.Add($@"""IsDefault"" = {isDefault}");
		}

		if (type.HasValue)
		{
			whereRaw.Add($@"""Type"" = {type.Value}");
		}

		var where = SqlHelper.GetWhere(whereRaw);

		var sql =
			"SELECT \"Id\",\"Name\", \"Color\", \"Order\", \"Icon\",\"ImageId\", \"EntityId\", \"EntityType\",\"Type\",\"PatternId\", \"IsDeleted\", \"IsDefault\" FROM public.\"ProjectStatuses\" " +
			$"{where} ;";

		using var connection = GetConnection();
		return connection.Query<ProjectStatusType>(sql, commandType: CommandType.Text).ToList();
	}

	/// <summary>
	/// Rows with a null EntityId act as shared templates for the entity type rather than belonging
	/// to one entity.
	/// </summary>
	public List<ProjectStatusType> GetStatusTypesDefault(EntityTypes entityType)
	{
		var sql =
			$"{SelectStatuses} WHERE (\"EntityId\" IS NULL) AND \"EntityType\"={(int)entityType} ;";

		using var connection = GetConnection();
		return connection.Query<ProjectStatusType>(sql, commandType: CommandType.Text).ToList();
	}

	/// <summary>
	/// Projects receive projectState, the update time and DeleteUserId. Their sprints, tasks and
	/// table links receive state2, which the switch derives. Example: Deleted sets projects to
	/// Deleted and their tasks to DeletedToRestore.
	/// </summary>
	public void UpdateState(ICollection<long> ids, ProjectState projectState, long? userId)
	{
		if (!ids.FastAny()) return;

		// States without a case below keep this value, so children then receive the same state as
		// the projects.
		var state = projectState;

		var sql =
			$@"UPDATE public.""Projects"" SET ""State""=:state, ""Updated""=now(),""DeleteUserId""=:userId WHERE ""Id"" IN ({string.Join(",", ids)});" +
			$@"UPDATE public.""ProjectSprints"" SET ""State""=:state2 WHERE ""ProjectId"" IN ({string.Join(",", ids)});" +
			$@"UPDATE public.""ProjectTasks"" SET ""State""=:state2 WHERE ""ProjectId"" IN ({string.Join(",", ids)});" +
			$@"UPDATE public.""ProjectFlexibleTableLinks"" SET ""State""=:state2 WHERE ""ProjectId"" IN ({string.Join(",", ids)});";

		switch (projectState)
		{
			case ProjectState.Deleted:
				state = ProjectState.DeletedToRestore;

				break;
			case ProjectState.Completed:
				state = ProjectState.CompletedToRestore;

				break;
			case ProjectState.Suspended:
				state = ProjectState.SuspendedToRestore;


				break;
			// Restore replaces the whole batch. Children change only when their state is one of
			// the listed codes, and DeleteUserId is left as it was.
			case ProjectState.Restore:
				var to = string.Join(",", new List<int> { 2, 8, 4, 20 });
				sql =
					$@"UPDATE public.""Projects"" SET ""State""=:state, ""Updated""=now() WHERE ""Id"" IN ({string.Join(",", ids)});" +
					$@"UPDATE public.""ProjectSprints"" SET ""State""=:state WHERE ""ProjectId"" IN ({string.Join(",", ids)}) and ""State"" IN({to});" +
					$@"UPDATE public.""ProjectTasks"" SET ""State""=:state WHERE ""ProjectId"" IN ({string.Join(",", ids)}) and ""State"" IN({to});" +
					$@"UPDATE public.""ProjectFlexibleTableLinks"" SET ""State""=:state  WHERE ""ProjectId"" IN ({string.Join(",", ids)}) and ""State"" IN({to});";

				break;
		}

		// Only :state is used in the Restore batch; the other batches use both :state and :state2.
		var @param = new
		{
			state = projectState,
			state2 = state,
			userId
		};

		using var connection = GetConnection();
		connection.Execute(sql, param, commandType: CommandType.Text);
	}

	/// <summary>
	/// Soft delete. Template rows with a null EntityId are excluded and are never marked deleted
	/// here.
	/// </summary>
	public void DeleteStatusTypes(long id)
	{
		var sql = $"UPDATE public.\"ProjectStatuses\" SET \"IsDeleted\" = true WHERE \"Id\"={id} AND \"EntityId\" IS NOT NULL";

		using var connection = GetConnection();
		connection.Execute(sql, commandType: CommandType.Text);
	}

	public List<ProjectStatusType> GetStatusTypes(ICollection<long> ids, bool isDeleted = false)
	{
		if (!ids.FastAny()) return new List<ProjectStatusType>();

		var sql =
			$"{SelectStatuses}  WHERE \"Id\" in ({string.Join(",", ids)}) {(isDeleted ? string.Empty : $" AND \"IsDeleted\" = {isDeleted}")} ;";

		using var connection = GetConnection();
		return connection.Query<ProjectStatusType>(sql, commandType: CommandType.Text).ToList();
	}

	public ProjectStatusType GetStatusTypes(long id)
	{
		var sql =
			$"{SelectStatuses}  WHERE \"Id\"={id} ;";

		using var connection = GetConnection();
		return connection.Query<ProjectStatusType>(sql, commandType: CommandType.Text).FirstOrDefault();
	}

	/// <summary>
	/// Candidates are live rows that are either default or linked to a pattern. The default one
	/// wins, then the lowest Id. Example: a default row with Id 9 and a pattern row with Id 4
	/// yields 9. Returns null when there is no candidate.
	/// </summary>
	public ProjectStatusType GetEntityDefaultStatus(EntityTypes entityType, long entityId, int type = 2)
	{
		var sql =
			$"{SelectStatuses}  WHERE \"EntityType\"={(int)entityType} AND \"EntityId\"={entityId} " +
			$" AND \"Type\"={type} " +
			$" AND (\"IsDefault\" = true or \"PatternId\" is not null) " +
			$" AND \"IsDeleted\" = false " +
			$" ORDER BY " +
			$" CASE WHEN \"IsDefault\" = true THEN 0 ELSE 1 END, " +
			$" \"Id\" " +
			$" LIMIT 1;";

		using var connection = GetConnection();
		return connection.Query<ProjectStatusType>(sql, commandType: CommandType.Text).FirstOrDefault();
	}

	
	/// <summary>
	/// NOT EXISTS skips the insert when a matching row exists, and ON CONFLICT also absorbs a
	/// concurrent insert of the same name and type. The closing SELECT then finds the row whichever
	/// path created it.
	/// </summary>
	private ProjectBaseStatusType GetOrAddBaseStatusType(string name, int type)
	{
		var sql =
			"INSERT INTO public.\"ProjectBaseStatuses\"(\"Name\", \"Type\") " +
			"SELECT :name, :type " +
			"WHERE NOT EXISTS(SELECT \"Id\" FROM public.\"ProjectBaseStatuses\" pbs WHERE pbs.\"Name\" = :name AND pbs.\"Type\" = :type) " +
			"ON CONFLICT (\"Name\", \"Type\") DO NOTHING;" +
			"SELECT \"Id\", \"Name\", \"Type\", \"Timestamp\" FROM public.\"ProjectBaseStatuses\" where \"Name\"=:name AND \"Type\"=:type";
		

		using var connection = GetConnection();
		return connection.Query<ProjectBaseStatusType>(sql, new
		{
			name,
			type
		}, commandType: CommandType.Text).FirstOrDefault();
	}
	/// <summary>
	/// Each item gets its base status on a separate connection, then is written in its own
	/// transaction. A failure rolls back only that item and throws ApiException; earlier items stay
	/// committed and later ones are not attempted. New Ids are written back into the items.
	/// </summary>
	public List<ProjectStatusType> Save(List<ProjectStatusType> items)
	{
		ArgumentNullException.ThrowIfNull(items);

		foreach (var item in items)
		{
			var baseStatus = GetOrAddBaseStatusType(item.Name, item.Type);

			// A null Color is stored as an empty string. The update below does not write
			// EntityType or PatternId.
			var sp = new
			{
				item.Id,
				item.Name,
				item.EntityId,
				item.EntityType,
				Color = item.Color ?? string.Empty,
				item.Icon,
				item.IconId,
				item.ImageId,
				item.Order,
				item.Type,
				item.PatternId,
				item.IsDefault,
				BaseId = baseStatus.Id
			};

			using var connection = GetConnection();
			using var transaction = connection.BeginTransaction();

			try
			{
				// Clearing the current default for the same entity and type first leaves this item
				// as the only default once the transaction commits.
				if (item.IsDefault)
				{
					connection.Execute(
						"UPDATE public.\"ProjectStatuses\" SET \"IsDefault\" = false WHERE \"EntityId\" = :EntityId AND \"EntityType\" = :EntityType AND \"Type\" = :Type AND \"IsDefault\" = true",
						new { item.EntityId, EntityType = (int)item.EntityType, item.Type },
						commandType: CommandType.Text);
				}

				if (item.Id == 0)
				{
					item.Id = connection.ExecuteScalar<long>(
						"INSERT INTO public.\"ProjectStatuses\"(\"PatternId\",\"Name\", \"Order\", \"Color\",\"Icon\",\"ImageId\", \"EntityId\", \"EntityType\",\"Type\",\"IsDefault\",\"BaseId\") " +
						"SELECT :PatternId,:Name,:Order, :Color,:Icon,:ImageId, :EntityId,:EntityType,:Type,:IsDefault,:BaseId " +
						"RETURNING \"Id\";", sp, commandType: CommandType.Text);
				}
				else
				{
					connection.Execute(
						"UPDATE public.\"ProjectStatuses\" SET " +
						" \"BaseId\"=:BaseId," +
						"\"Name\"=:Name," +
						"\"Order\"=:Order, " +
						"\"Color\"=:Color, " +
						"\"Icon\"=:Icon," +
						"\"ImageId\"=:ImageId, " +
						"\"EntityId\"=:EntityId," +
						"\"Type\"=:Type," +
						"\"IsDefault\"=:IsDefault " +
						" WHERE \"Id\"=:Id", sp, commandType: CommandType.Text);
				}

				transaction.Commit();
			}
			catch (Exception ex)
			{
				transaction.Rollback();
				throw new ApiException(ApiStatusCode.NotAcceptable,
					$"Ошибка при сохранении статуса: {ex.Message}");
			}
		}

		return items;
	}

	/// <summary>
	/// Both statements run as one command: the first clears the current default and the second
	/// marks id. RETURNING * comes from the second statement, and the method returns null when id
	/// does not exist.
	/// </summary>
	public ProjectStatusType ChangeProjectDefaultStatus(long id, long entityId, EntityTypes entityType, int type)
	{
		var sp = new
		{
			id,
			entityId,
			entityType,
			type
		};

		const string sql =
			@"UPDATE public.""ProjectStatuses"" SET ""IsDefault"" = false WHERE ""EntityId"" = :EntityId AND ""EntityType"" = :EntityType AND ""Type"" = :Type AND ""IsDefault"" = true; " +
			@"UPDATE public.""ProjectStatuses"" SET ""IsDefault"" = true WHERE ""Id"" = :Id RETURNING *;";

		using var connection = GetConnection();

		return connection.Query<ProjectStatusType>(sql, sp, commandType: CommandType.Text).FirstOrDefault(x => x.Id == id);
	}
}
