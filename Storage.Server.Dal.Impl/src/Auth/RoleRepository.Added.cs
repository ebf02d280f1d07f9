using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;

namespace Storage.Server.Dal.Impl.Auth;

public sealed partial class RoleRepository
{
    /// <summary>
    /// Links users to roles paired by position (user i gets role i); links that already exist are
    /// skipped. Both collections must be of the same length.
    /// </summary>
    public void AddUserRoles(IReadOnlyCollection<long> userIds, IReadOnlyCollection<long> roleIds)
    {
        ArgumentNullException.ThrowIfNull(userIds);
        ArgumentNullException.ThrowIfNull(roleIds);

        if (userIds.Count != roleIds.Count)
        {
            throw new ArgumentException("Количество пользователей и ролей должно совпадать.");
        }

        if (userIds.Count == 0)
        {
            return;
        }

        const string sql = @"INSERT INTO [dbo].[RoleUserRelations]
							   ([RoleId]
							   ,[UserId])
						 SELECT 
							   @RoleId
							   ,@UserId
							   WHERE NOT EXISTS(SELECT TOP 1 1 FROM [dbo].[RoleUserRelations] with(nolock) WHERE [RoleId]=@RoleId AND [UserId]=@UserId )";

        using var c = GetConnection();
        foreach (var pair in userIds.Zip(roleIds))
        {
            c.Execute(sql, new
            {
                roleId = pair.Second,
                userId = pair.First
            }, commandType: CommandType.Text);
        }
    }
}
