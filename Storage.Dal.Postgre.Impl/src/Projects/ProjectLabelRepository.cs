/*
 * Stores project labels in ProjectLabels and reads their links to entities from
 * ProjectTaskLabelLinks, using Dapper over PostgreSQL. Id collections are written into the SQL
 * text as comma-joined numbers, while scalar values are bound as parameters. Label writes choose
 * between insert and update by Id == 0 and write the generated Id back into the passed object. The
 * collection-based readers return an empty list without querying when their id input is empty.
 */
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Projects;
using Storage.Server.Dal;
using Storage.Server.Dal.Projects;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Storage.Dal.Postgre.Impl.Projects;

public sealed class ProjectLabelRepository : RepositoryBase, IProjectLabelRepository
{
	private const string Select = @"SELECT ""Id"",""ProjectId"",""Color"",""Name"",""OwnerId"",""Order"" FROM public.""ProjectLabels"" ";

	public ProjectLabelRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	public ProjectLabelEntity Get(long id)
	{
		using var conn = GetConnection();
		return conn.QueryFirstOrDefault<ProjectLabelEntity>(Select + @" WHERE ""Id""=:id", new { id }, commandType: CommandType.Text);
	}

	public ICollection<ProjectLabelEntity> GetByIds(ICollection<long> ids)
	{
		// Ids are joined straight into the SQL text. An empty collection returns early, so no
		// empty IN list is built.
		if (!ids.FastAny())
		{
			return new List<ProjectLabelEntity>(0);
		}

		var sql = Select + @" WHERE ""Id"" IN (" + string.Join(",", ids) + ")";
		using var conn = GetConnection();
		return conn.Query<ProjectLabelEntity>(sql, buffered: true, commandType: CommandType.Text).ToList();
	}

	/// <summary>
	/// Order is not written in either branch. An update changes only Color and Name, leaving
	/// ProjectId and OwnerId as stored. The same instance is returned.
	/// </summary>
	public ProjectLabelEntity Upsert(ProjectLabelEntity item)
	{
		ArgumentNullException.ThrowIfNull(item);
		var param = new { item.Color, item.Id, item.Name, item.OwnerId, item.ProjectId };
		using var conn = GetConnection();
		if (item.Id == 0)
		{
			var sql = @"" +
				@" INSERT INTO public.""ProjectLabels""" +
				@" (""ProjectId"",""Color"",""Name"",""OwnerId"")" +
				@" SELECT :ProjectId,:Color,:Name,:OwnerId RETURNING ""Id"";";
			// RETURNING "Id" is read as the scalar result and becomes the item's new Id.
			item.Id = conn.ExecuteScalar<long>(sql, param, commandType: CommandType.Text);
		}
		else
		{
			var sql = @"" +
				@" UPDATE public.""ProjectLabels""" +
				@" SET ""Color""=:Color,""Name""=:Name" +
				@" WHERE ""Id""=:Id";
			conn.Execute(sql, param, commandType: CommandType.Text);
		}

		return item;
	}

	/// <summary>
	/// Unlike the single-item Upsert, this overload also writes Order. A null collection gives a
	/// new empty list, and an empty one gives a copy.
	/// </summary>
	public List<ProjectLabelEntity> Upsert(ICollection<ProjectLabelEntity> items)
	{
		var result = new List<ProjectLabelEntity>();
		if (items == null)
		{
			return result;
		}

		if (!items.FastAny())
		{
			return items?.ToList() ?? result;
		}

		foreach (var item in items)
		{
			var param = new { item.Color, item.Id, item.Name, item.OwnerId, item.ProjectId, item.Order };
			// Each item uses its own connection and no transaction is opened here. If an item
			// fails part way through, the earlier items stay written and keep their assigned Ids.
			using var conn = GetConnection();
			if (item.Id == 0)
			{
				var sql = @"" +
					@" INSERT INTO public.""ProjectLabels""" +
					@" (""ProjectId"",""Color"",""Name"",""OwnerId"",""Order"")" +
					@" SELECT :ProjectId,:Color,:Name,:OwnerId,:Order RETURNING ""Id"";";
				item.Id = conn.ExecuteScalar<long>(sql, param, commandType: CommandType.Text);
			}
			else
			{
				var sql = @"UPDATE public.""ProjectLabels"" SET ""Color""=:Color,""Name""=:Name,""Order""=:Order WHERE ""Id""=:Id";
				conn.Execute(sql, param, commandType: CommandType.Text);
			}
			result.Add(item);
		}

		return result.ToList();
	}

	public List<ProjectLabelEntity> GetByProject(long projectId)
	{
		using var conn = GetConnection();
		return conn.Query<ProjectLabelEntity>(Select + @" WHERE ""ProjectId""=:projectId", new { projectId }, buffered: true, commandType: CommandType.Text).ToList();
	}

	/// <summary>
	/// Removes only the label row. Links in ProjectTaskLabelLinks are not touched here, unlike in
	/// DeleteByProjectId.
	/// </summary>
	public void Delete(long id)
	{
		var where = SqlHelper.GetWhere(new List<string> { @"""Id""=:id" }, " AND ");
		var sql = @"DELETE FROM public.""ProjectLabels""" + " " + where;
		using var conn = GetConnection();
		conn.Execute(sql, new { id }, commandType: CommandType.Text);
	}

	public void DeleteByProjectId(long projectId)
	{
		// Link rows are removed first, joined through the project's labels, and then the labels
		// themselves.
		var sql = @"
					DELETE FROM public.""ProjectTaskLabelLinks"" ptl
						USING public.""ProjectLabels"" pl
						WHERE ptl.""LabelId"" = pl.""Id""
						AND pl.""ProjectId"" = :projectId;

					DELETE FROM public.""ProjectLabels""
						WHERE ""ProjectId"" = :projectId;";

		using var conn = GetConnection();
		conn.Execute(sql, new { projectId }, commandType: CommandType.Text);
	}

	/// <summary>
	/// The inner join yields one row per link, so a label linked to three of the given entities
	/// appears three times, and labels with no matching link are left out.
	/// </summary>
	public List<ProjectLabelWithLinkView> GetWithLinks(ICollection<long> entityIds, Server.Contracts.EntityTypes type)
	{
		if (!entityIds.FastAny())
		{
			return new List<ProjectLabelWithLinkView>(0);
		}

		var where = SqlHelper.GetWhere(new List<string> { @"""EntityId"" IN (" + string.Join(",", entityIds) + ")", @"""EntityType"" = :type" }, " AND ");
		var sql = @"SELECT pl.""Id"", ""OwnerId"", ""Name"", ""Color"", ""ProjectId"", ""Order"", ""EntityId"", ""EntityType"" FROM public.""ProjectLabels"" pl INNER JOIN public.""ProjectTaskLabelLinks"" ptll ON  ptll.""LabelId"" = pl.""Id""" + " " + where;
		using var conn = GetConnection();
		return conn.Query<ProjectLabelWithLinkView>(sql, new { type }, commandType: CommandType.Text, buffered: true).ToList();
	}

	/// <summary>
	/// projectIds narrows the result only for ProjectTask links. For other types, or when it is
	/// null or empty, it is still passed but not referenced by the SQL.
	/// </summary>
	public List<EntityLinkedLabel> GetLinksByIds(ICollection<long> entityIds, Server.Contracts.EntityTypes type, ICollection<long> projectIds = null)
	{
		if (!entityIds.FastAny())
		{
			return new List<EntityLinkedLabel>(0);
		}

		var conditions = new List<string>();
		conditions.Add(@"ptll.""EntityId"" IN (" + string.Join(",", entityIds) + ")");
		conditions.Add(@"ptll.""EntityType"" = :type");

		var joinClause = string.Empty;
		if (projectIds.FastAny() && type == Server.Contracts.EntityTypes.ProjectTask)
		{
			// The array parameter is compared with ANY, so a task outside every listed project
			// drops its links from the result.
			joinClause = @"INNER JOIN public.""ProjectTasks"" pt ON pt.""Id"" = ptll.""EntityId"" AND pt.""ProjectId"" = ANY (:projectIds)";
		}

		var where = SqlHelper.GetWhere(conditions, " AND ");
		var sql = @"SELECT ptll.""LabelId"", ptll.""EntityId"" FROM public.""ProjectTaskLabelLinks"" ptll " + joinClause + " " + where;
		using var conn = GetConnection();
		return conn.Query<EntityLinkedLabel>(sql, new { type, projectIds }, commandType: CommandType.Text, buffered: true).ToList();
	}

	public List<ProjectLabelEntity> GetByProject(ICollection<long> projectIds)
	{
		if (!projectIds.FastAny())
		{
			return new List<ProjectLabelEntity>(0);
		}

		// Returns all labels of all listed projects, in no specified order.
		var where = SqlHelper.GetWhere(new List<string> { @"""ProjectId"" IN (" + string.Join(",", projectIds) + ")" }, " AND ");
		var sql = @"SELECT ""Id"",""ProjectId"",""Color"",""Name"",""OwnerId"",""Order"" FROM public.""ProjectLabels"" " + where;
		using var conn = GetConnection();
		return conn.Query<ProjectLabelEntity>(sql, buffered: true, commandType: CommandType.Text).ToList();
	}

	/// <summary>
	/// Restricts the given label ids to those belonging to projectId. Ids from other projects are
	/// silently omitted.
	/// </summary>
	public List<ProjectLabelEntity> GetByProject(long projectId, ICollection<long> labelIds)
	{
		if (!labelIds.FastAny())
		{
			return new List<ProjectLabelEntity>(0);
		}

		var where = SqlHelper.GetWhere(new List<string> { @"""Id"" IN (" + string.Join(",", labelIds) + ")", @"""ProjectId"" = :projectId" }, " AND ");
		var sql = @"SELECT ""Id"",""ProjectId"",""Color"",""Name"",""OwnerId"",""Order"" FROM public.""ProjectLabels"" " + where;
		using var conn = GetConnection();
		return conn.Query<ProjectLabelEntity>(sql, new { projectId }, buffered: true, commandType: CommandType.Text).ToList();
	}
}
