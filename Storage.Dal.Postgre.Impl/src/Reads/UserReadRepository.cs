/*
 * Keeps per-user read marks in the Postgres "UserReads" table, with one row per entity id, entity
 * type and user. Each call opens and disposes its own connection from the base class. Add writes
 * or refreshes a mark. The two Remove overloads clear a mark for one user or for every user. The
 * Get overloads list a user's marks, optionally filtered by type.
 */
#nullable disable
using Dapper;
using Storage.Server.Dal;
using Storage.Server.Dal.Entities;
using System;

namespace Storage.Dal.Postgre.Impl.Reads
{
    public sealed class UserReadRepository : RepositoryBase, Storage.Server.Dal.Reads.IUserReadRepository
    {
        public UserReadRepository(IConnectionProvider connectionProvider)
            : base(connectionProvider, ConstsRepositories.StorageServerConnection)
        {
        }

		/// <summary>
		/// Runs three statements in one command: any existing mark for the same entity, type and
		/// user is deleted, a new row is inserted, and its Timestamp is set to the current UTC
		/// time, so calling Add again for the same triple leaves a single row with a fresh
		/// Timestamp rather than a duplicate.
		/// </summary>
		public void Add(long id, long userId, Server.Contracts.EntityTypes type)
		{			
			using var connect= GetConnection(); 
						
			connect.Execute(
				   @"DELETE FROM  public.""UserReads"" WHERE ""EntityId""=:EntityId AND ""Type""=:Type AND ""UserId""=:UserId; INSERT INTO public.""UserReads"" 
									 (""EntityId""  ,""Type"" ,""UserId"") 
							SELECT :EntityId ,:Type ,:UserId 
							WHERE not Exists(SELECT ""Id"" FROM public.""UserReads"" uf 
						WHERE uf.""EntityId""=:EntityId AND uf.""Type""=:Type AND uf.""UserId""=:UserId); UPDATE public.""UserReads"" SET ""Timestamp""=timezone('utc', now()) WHERE ""EntityId""=:EntityId AND ""Type""=:Type AND ""UserId""=:UserId;",
                         commandType: System.Data.CommandType.Text,
						   param: new 
						   { 
							   EntityId= id ,
                            UserId=userId,
							Type = type
						   });				
		}

		/// <summary>
		/// Clears only this user's mark, so other users' marks on the same entity and type stay in
		/// place.
		/// </summary>
		public void Remove(long id, long userId, Server.Contracts.EntityTypes type)
        {
			using var connect= GetConnection();
			connect.Execute(
				   @"DELETE FROM public.""UserReads"" WHERE ""EntityId""=:EntityId AND ""Type""=:Type AND ""UserId""=:UserId;",
                         commandType: System.Data.CommandType.Text,
						   param: new 
						   { 
							   EntityId= id ,
                            UserId=userId,
							Type = type
						   });
        }
		
		/// <summary>
		/// Unlike the overload above, no UserId filter is applied, so the marks of every user for
		/// this entity and type are deleted.
		/// </summary>
		public void Remove(long id, Server.Contracts.EntityTypes type)
        {			
			using var connect= GetConnection();
			connect.Execute(
						   @"DELETE FROM public.""UserReads"" WHERE ""EntityId""=:EntityId AND ""Type""=:Type;",
                         commandType: System.Data.CommandType.Text,
						   param: new 
						   { 
							   EntityId= id ,
							   Type = type
						   });
        }

		/// <summary>
		/// Returns an empty list, not null, when the user has no marks of this type.
		/// </summary>
		public List<Storage.Server.Dal.Entities.UserRead> Get(long userId, Server.Contracts.EntityTypes type)
		{
		
		  using var connect= GetConnection();
         return connect.Query<UserRead>(@"SELECT ""Id"" ,""EntityId"" ,""Type"" ,""UserId"" ,""Timestamp""  FROM public.""UserReads""  where ""UserId""=:userId AND ""Type""=:type",
                        commandType: System.Data.CommandType.Text,
						param: new { userId=userId, type=type} ).ToList();
		}

		/// <summary>
		/// Same as the overload above but without the Type filter, so marks of every entity type
		/// for the user come back.
		/// </summary>
		public List<Storage.Server.Dal.Entities.UserRead> Get(long userId)
		{			
			using var connect= GetConnection();
            return connect.Query<UserRead>(@"SELECT ""Id"" ,""EntityId"" ,""Type"" ,""UserId"" ,""Timestamp""  FROM public.""UserReads""  where ""UserId""=:userId",
                        commandType: System.Data.CommandType.Text,
						param: new { userId=userId} ).ToList();
		}
    
	}
}
