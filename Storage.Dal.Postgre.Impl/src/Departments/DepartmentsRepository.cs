/*
 * Reads and writes PostgreSQL department rows through Dapper, and each method opens its own
 * connection and disposes it on return. A user's department membership is kept in a separate
 * relation table.
 */
using Dapper;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal;
using Storage.Server.Dal.Departments;
using System.Collections.Generic;
using System.Linq;

namespace Storage.Dal.Postgre.Impl.Departments;

public class DepartmentsRepository : RepositoryBase, IDepartmentsRepository
{
    /// <summary>
    /// Binds the base class to the storage server connection.
    /// </summary>
    public DepartmentsRepository(IConnectionProvider connectionProvider)
        : base(connectionProvider, ConstsRepositories.StorageServerConnection)
    {
    }

    public GroupEntity Add(GroupEntity department)
    {
        using var conn = GetConnection();

        // RETURNING hands back the inserted row with its generated Id, so First receives that
        // single row.
        return conn.Query<GroupEntity>(
            @"INSERT INTO public.""Departments""(""Name"", ""TypeId"", ""CustomerId"", ""ParentId"") VALUES(@name, @typeId, @customerId, @parentId) RETURNING ""Id"", ""Name"", ""TypeId"", ""CustomerId"", ""ParentId""",
            new { name = department.Name, typeId = department.TypeId, customerId = department.CustomerId, parentId = department.ParentId }
            ).First();
    }

    public GroupEntity Get(long id)
    {
        using var conn = GetConnection();

        // Returns the default value when no department has this id.
        return conn.QueryFirstOrDefault<GroupEntity>(
            @"SELECT ""Id"", ""Name"", ""TypeId"", ""CustomerId"", ""ParentId"" FROM public.""Departments""  WHERE ""Id"" = :id LIMIT 1",
            new { id }
        );
    }

    public IEnumerable<GroupEntity> GetAll(int customerId)
    {
        using var conn = GetConnection();

        // ToList reads every row before the connection is disposed.
        return conn.Query<GroupEntity>(
            @"SELECT ""Id"", ""Name"", ""TypeId"", ""CustomerId"", ""ParentId"" FROM public.""Departments""  WHERE ""CustomerId"" = @customerId",
            new { customerId }
        ).ToList();
    }

    public string GetMainUserName(long id)
    {
        using var conn = GetConnection();

        // The LEFT JOIN gives a null name when the department has no matching main user, and a
        // missing department also gives null.
        return conn.QueryFirstOrDefault<string>(
            @"SELECT u.""Name"" FROM public.""Departments"" d LEFT JOIN public.""Users"" u ON u.""Id"" = d.""MainUserId"" WHERE d.""Id"" = @userId LIMIT 1",
            new { userId = id }
        );
    }

    public void UpdateUserDepartment(long userId, long departmentId)
    {
        using var conn = GetConnection();

        // The upsert on UserId keeps one department per user, so moving user 5 from department 2
        // to 7 updates the existing row.
        conn.Execute(@"INSERT INTO public.""DepartmentUserRelation""(""DepartmentId"", ""UserId"") VALUES(@departmentId , @userId) ON CONFLICT(""UserId"") DO UPDATE SET ""DepartmentId"" = @departmentId",
            new { userId = userId, departmentId = departmentId }
        );
    }
}
