/*
 * Reads and changes permission roles, the permission catalogue and the links between roles and
 * permissions. Methods that take a list of ids or codes return an empty result for null or empty
 * input without opening a connection, and they bind the list as a PostgreSQL array for ANY.
 * GetUserIdsWithPermission wraps a condition produced by EffectivePermissionSql.Build in a query
 * over Users. SyncPermissionRolePermissions applies a delete-then-insert change to one role's
 * links inside a single transaction.
 */
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.PermissionRoles;
using Storage.Server.Dal.PermissionRoles.Entities;
using System.Data;

namespace Storage.Dal.Postgre.Impl.PermissionRoles;

public sealed class PermissionRoleRepository : RepositoryBase, IPermissionRoleRepository
{
	/// <summary>
	/// GetList, Get and GetByIds share this column list, so the mapped columns for
	/// PermissionRoleEntity change in one place.
	/// </summary>
	private const string PermissionRoleSelect = "SELECT \"Id\", \"Name\", \"Description\", \"Type\", \"CreatedAt\", \"UpdatedAt\" FROM public.\"PermissionRoles\"";
	private const string PermissionSelect = "SELECT \"Id\", \"Code\", \"Description\", \"CreatedAt\", \"UpdatedAt\" FROM public.\"Permissions\"";

	public PermissionRoleRepository(IConnectionProvider connectionProvider)
		: base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	public List<PermissionRoleEntity> GetList(string? query = null)
	{
		var sql = PermissionRoleSelect;
		var parameters = new DynamicParameters();

		if (!string.IsNullOrWhiteSpace(query))
		{
			// ILIKE matches without regard to case. coalesce makes a null Description count as an
			// empty string, so such a role can still match on its Name.
			sql += " WHERE \"Name\" ILIKE :query OR coalesce(\"Description\", '') ILIKE :query";
			// The trimmed text is wrapped in % signs, so "adm" matches any Name or Description
			// that contains it.
			parameters.Add(":query", $"%{query.Trim()}%");
		}

		// Roles whose Type has its lowest bit set come first, then all rows sort by Name. For
		// example, Type 3 gives 1 and sorts before Type 2, which gives 0.
		sql += " ORDER BY (\"Type\" & 1) DESC, \"Name\" ";

		using var connection = GetConnection();
		return Dapper.SqlMapper.Query<PermissionRoleEntity>(
			connection,
			sql,
			parameters,
			null,
			true,
			null,
			CommandType.Text).ToList();
	}

	public PermissionRoleEntity? Get(long id)
	{
		var sql = PermissionRoleSelect + " WHERE \"Id\" = :id";

		using var connection = GetConnection();
		// Returns null when no role has this id.
		return Dapper.SqlMapper.QueryFirstOrDefault<PermissionRoleEntity>(
			connection,
			sql,
			new { id },
			null,
			null,
			CommandType.Text);
	}

	public List<PermissionRoleEntity> GetByIds(List<long> ids)
	{
		if (ids is null || ids.Count == 0)
		{
			return new List<PermissionRoleEntity>(0);
		}

		var sql = PermissionRoleSelect + " WHERE \"Id\" = ANY(:ids)";

		using var connection = GetConnection();
		return Dapper.SqlMapper.Query<PermissionRoleEntity>(
			connection,
			sql,
			new { ids },
			null,
			true,
			null,
			CommandType.Text).ToList();
	}

	public PermissionRoleEntity Add(PermissionRoleEntity role)
	{
		ArgumentNullException.ThrowIfNull(role);

		using var connection = GetConnection();
		// Type is sent as its integer value. The key from RETURNING is written onto the same
		// object, and that object is returned.
		role.Id = Dapper.SqlMapper.QueryFirst<long>(
			connection,
			"INSERT INTO public.\"PermissionRoles\" (\"Name\", \"Description\", \"Type\", \"CreatedAt\", \"UpdatedAt\") VALUES (:Name, :Description, :Type, :CreatedAt, :UpdatedAt) RETURNING \"Id\"",
			new
			{
				role.Name,
				role.Description,
				Type = (int)role.Type,
				role.CreatedAt,
				role.UpdatedAt
			},
			null,
			null,
			CommandType.Text);

		return role;
	}

	public void Update(PermissionRoleEntity role)
	{
		ArgumentNullException.ThrowIfNull(role);

		using var connection = GetConnection();
		// Type and CreatedAt are not in the SET list, so an update cannot change them.
		Dapper.SqlMapper.Execute(
			connection,
			"UPDATE public.\"PermissionRoles\" SET \"Name\" = :Name, \"Description\" = :Description, \"UpdatedAt\" = :UpdatedAt WHERE \"Id\" = :Id",
			new
			{
				role.Id,
				role.Name,
				role.Description,
				role.UpdatedAt
			},
			null,
			null,
			CommandType.Text);
	}

	public void Delete(long id)
	{
		using var connection = GetConnection();
		// The role's permission links are deleted before the role itself, so no link rows are left
		// pointing at a removed role.
		Dapper.SqlMapper.Execute(
			connection,
			"DELETE FROM public.\"PermissionRolePermissions\" WHERE \"PermissionRoleId\" = :id;" +
			"DELETE FROM public.\"PermissionRoles\" WHERE \"Id\" = :id;",
			new { id },
			null,
			null,
			CommandType.Text);
	}

	public bool IsUsedByLegacyRoles(long id)
	{
		using var connection = GetConnection();
		// Returns true if any row in Roles references this permission role.
		return Dapper.SqlMapper.ExecuteScalar<bool>(
			connection,
			"SELECT EXISTS(SELECT 1 FROM public.\"Roles\" WHERE \"PermissionRoleId\" = :id)",
			new { id },
			null,
			null,
			CommandType.Text);
	}

	public List<PermissionEntity> GetPermissions()
	{
		var sql = PermissionSelect + " ORDER BY \"Code\" ";

		using var connection = GetConnection();
		// The explicit cast to object picks the Query overload that takes a parameter object, here
		// with no parameters.
		return Dapper.SqlMapper.Query<PermissionEntity>(
			connection,
			sql,
			(object?)null,
			null,
			true,
			null,
			CommandType.Text).ToList();
	}

	public List<PermissionEntity> GetPermissionsByCodes(List<string> codes)
	{
		if (codes is null || codes.Count == 0)
		{
			return new List<PermissionEntity>(0);
		}

		var sql = PermissionSelect + " WHERE \"Code\" = ANY(:codes)";

		using var connection = GetConnection();
		return Dapper.SqlMapper.Query<PermissionEntity>(
			connection,
			sql,
			new { codes },
			null,
			true,
			null,
			CommandType.Text).ToList();
	}

	public List<PermissionRolePermissionLinkEntity> GetPermissionRolePermissionLinks(List<long> permissionRoleIds)
	{
		if (permissionRoleIds is null || permissionRoleIds.Count == 0)
		{
			return new List<PermissionRolePermissionLinkEntity>(0);
		}

		using var connection = GetConnection();
		return Dapper.SqlMapper.Query<PermissionRolePermissionLinkEntity>(
			connection,
			"SELECT prp.\"PermissionRoleId\", prp.\"PermissionId\", p.\"Code\" AS \"PermissionCode\" " +
			"FROM public.\"PermissionRolePermissions\" prp " +
			"JOIN public.\"Permissions\" p ON p.\"Id\" = prp.\"PermissionId\" " +
			"WHERE prp.\"PermissionRoleId\" = ANY(:permissionRoleIds)",
			new { permissionRoleIds },
			null,
			true,
			null,
			CommandType.Text).ToList();
	}

	public HashSet<long> GetUserIdsWithPermission(ICollection<long> userIds, string permissionCode)
	{
		// A blank permission code or an empty id collection gives an empty set with no query.
		if (userIds is null || userIds.Count == 0 || string.IsNullOrWhiteSpace(permissionCode))
		{
			return new HashSet<long>();
		}

		// Build receives the SQL expressions for the user's id, the user's customer id and the
		// code placeholder, and its result is ANDed in as a boolean condition. The result holds
		// only those requested ids that exist in Users and meet that condition.
		var sql = EffectivePermissionSql.Build("requested_user.\"Id\"", "requested_user.\"CustomerId\"", ":permissionCode");
		sql = "\nSELECT requested_user.\"Id\"" +
			"\nFROM public.\"Users\" requested_user" +
			"\nWHERE requested_user.\"Id\" = ANY(:userIds)" +
			"\n\tAND " + sql + ";";

		using var connection = GetConnection();
		return Dapper.SqlMapper.Query<long>(
			connection,
			sql,
			new { userIds = userIds.ToArray(), permissionCode },
			null,
			true,
			null,
			CommandType.Text).ToHashSet();
	}

	public void SyncPermissionRolePermissions(long permissionRoleId, List<long> permissionIdsToAdd, List<long> permissionIdsToDelete)
	{
		// Null lists count as empty. Distinct stops the same id from being inserted twice in one
		// call.
		var toAdd = (permissionIdsToAdd ?? new List<long>()).Distinct().ToList();
		var toDelete = (permissionIdsToDelete ?? new List<long>()).Distinct().ToList();

		if (toAdd.Count == 0 && toDelete.Count == 0)
		{
			return;
		}

		// Every link added in this call gets the same CreatedAt.
		var now = DateTime.UtcNow;

		using var connection = GetConnection();
		using var transaction = connection.BeginTransaction();

		try
		{
			// The delete runs before the inserts, so an id in both lists ends up linked. For
			// example, add [5] and delete [5] removes the row for 5 and then inserts it again with
			// a new CreatedAt.
			if (toDelete.Count > 0)
			{
				Dapper.SqlMapper.Execute(
					connection,
					"DELETE FROM public.\"PermissionRolePermissions\" WHERE \"PermissionRoleId\" = :permissionRoleId AND \"PermissionId\" = ANY(:idsToDelete)",
					new
					{
						permissionRoleId,
						idsToDelete = toDelete
					},
					transaction,
					null,
					CommandType.Text);
			}

			foreach (var permissionId in toAdd)
			{
				Dapper.SqlMapper.Execute(
					connection,
					"INSERT INTO public.\"PermissionRolePermissions\" (\"PermissionRoleId\", \"PermissionId\", \"CreatedAt\") VALUES (:PermissionRoleId, :PermissionId, :CreatedAt) ON CONFLICT (\"PermissionRoleId\", \"PermissionId\") DO NOTHING",
					new
					{
						PermissionRoleId = permissionRoleId,
						PermissionId = permissionId,
						CreatedAt = now
					},
					transaction,
					null,
					CommandType.Text);
			}

			transaction.Commit();
		}
		catch
		{
			// Any failure undoes both the deletes and the inserts, and the exception is then
			// rethrown to the caller.
			transaction.Rollback();
			throw;
		}
	}
}
