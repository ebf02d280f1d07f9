/*
 * Reads and writes department rows and user-to-department links in SQL Server through Dapper.
 * Every method opens its own connection from the base class's GetConnection and disposes it on
 * return. Values are passed as named parameters, and result columns map onto GroupEntity
 * properties by name.
 */
using Dapper;
using Storage.Server.Contracts.Entities;
using Storage.Server.Dal.Departments;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace Storage.Server.Dal.Impl.Departments
{
	public class DepartmentsRepository : RepositoryBase, IDepartmentsRepository
	{
		public DepartmentsRepository() : base(ConstsRepositories.StorageServerConnection)
		{ }

        public GroupEntity Add(GroupEntity department)
        {
            using IDbConnection dataB = GetConnection();
			// The OUTPUT clause copies the inserted row, including the Id the database generates,
			// into the table variable, and the final SELECT returns it as one row.
			var query = $@"	DECLARE  @temp TABLE([Id] BIGINT,[Name] NVARCHAR(256) NOT NULL, [TypeId] INT, [CustomerId] INT, [ParentId] BIGINT)

								INSERT INTO [dbo].[Departments]([Name], [TypeId], [CustomerId], [ParentId])
								OUTPUT INSERTED.[Id], INSERTED.[Name], INSERTED.[TypeId], INSERTED.[CustomerId], INSERTED.[ParentId]  INTO @temp  
								VALUES(@name, @typeId, @customerId, @parentId)

								SELECT [Id], [Name], [TypeId], [CustomerId], [ParentId] FROM @temp";

            // First throws if no row comes back; the result is a new entity carrying the generated
            // Id, not the caller's object.
            return dataB.Query<GroupEntity>(query, new { name = department.Name, typeId = department.TypeId, customerId = department.CustomerId, parentId = department.ParentId }, commandType: CommandType.Text).First();
        }

        public GroupEntity Get(long id)
        {
            using IDbConnection dataB = GetConnection();
			var query = $@"	SELECT [Id], [Name], [TypeId], [CustomerId], [ParentId] 
								FROM [dbo].[Departments]
								WHERE Id = @id";

            // Null when no department has this id.
            return dataB.Query<GroupEntity>(query, new { id = id }, commandType: CommandType.Text).FirstOrDefault();
		}

		public IEnumerable<GroupEntity> GetAll(int customerId)
		{
			using IDbConnection dataB = GetConnection();
			var query = $@"	SELECT [Id], [Name], [TypeId], [CustomerId], [ParentId] 
								FROM [dbo].[Departments]
								WHERE customerId = @customerId";

			// ToList reads every row before the connection is disposed, and no match gives an
			// empty list.
			return dataB.Query<GroupEntity>(query, new { customerId = customerId }, commandType: CommandType.Text).ToList();
		}

		public string GetMainUserName(long id)
		{
			// The argument is compared with the user's Id, so the result is that user's name when
			// some department names them as main user, otherwise null.
			var query = $@"	SELECT u.Name FROM [dbo].[Departments] d with(nolock)
							LEFT JOIN [dbo].[Users] u with(nolock) ON u.Id = d.MainUserId
							WHERE u.Id = @userId";

			using IDbConnection dataB = GetConnection();
			return dataB.Query<string>(query, new { userId = id }, commandType: CommandType.Text).FirstOrDefault();
		}

		public void UpdateUserDepartment(long userId, long departmentId)
		{
			using IDbConnection dataB = GetConnection();
			// Updates the user's existing relation rows to the new department, or inserts one row
			// when they have none.
			var query = $@"	IF (SELECT TOP 1 1 FROM [dbo].[DepartmentUserRelation] WHERE UserId = @userId) IS NOT NULL
										UPDATE [dbo].[DepartmentUserRelation] 
										SET DepartmentId = @departmentId 
										WHERE userId = @userId
								ELSE
										INSERT INTO [dbo].[DepartmentUserRelation](DepartmentId, UserId)
										VALUES(@departmentId , @userId)";

			dataB.Query(query, new { userId = userId, departmentId = departmentId });
		}
	}
}
