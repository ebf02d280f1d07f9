/*
 * Records user actions in the UserActions table and queries them by filter. Save inserts a batch
 * inside one transaction and writes each generated Id back onto its item. GetList and Count build
 * the same conditions from a UserActionRequest, so Count gives the total that GetList pages
 * through; the async methods wrap the synchronous ones.
 */
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Storage.Server.Dal.Core.Entites;
using Storage.Server.Dal.Core.Entities;
using Storage.Server.Dal.UserActions;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Common.Extensions;

namespace Storage.Server.Dal.Impl.UserActions
{
	public sealed partial class UserActionRepository : RepositoryBase, IUserActionRepository
	{
		/// <summary>
		/// Uses the StorageServerUserActions connection, unlike the settings repositories, which
		/// use StorageServerConnection.
		/// </summary>
		public UserActionRepository()
			: base(ConstsRepositories.StorageServerUserActions)
		{
		}

        /// <summary>
        /// An empty list commits a transaction with no inserts and comes back unchanged.
        /// </summary>
        public List<UserActionData> Save(List<UserActionData> items)
        {
            ArgumentNullException.ThrowIfNull(items);
            string sql = @"INSERT INTO [dbo].[UserActions]
						   ([UserId]
						   ,[Type]
						   ,[EntityType]
						   ,[Description]
						   ,[Date]
						   ,[Json]
						   ,[Hash])
						 VALUES
						   (@UserId
						   ,@Type
						   ,@EntityType
						   ,@Description
						   ,@Date
						   ,@Json
						   ,@Hash); select @@identity;";
            using (var conn = GetConnection())
            {
                // The connection is opened first because a transaction can only begin on an open
                // connection; every insert is passed that transaction so the batch commits or
                // rolls back as one.
                conn.Open();
                using (var transaction = conn.BeginTransaction())
                {
                    try
                    {
                        foreach (var item in items)
                        {

                            // Hash is computed from Json by ComputeMd5String and stays null when
                            // Json is null.
                            long id = conn.ExecuteScalar<long>(sql, new
                            {
                                UserId = item.UserId,
                                Type = item.Type,
                                EntityType = item.EntityType,
                                Description = item.Description,
                                Date = item.Date,
                                Json = item.Json,
                                Hash = item.Json == null ?
                                    null :
                                    item.Json.ComputeMd5String()
                            },
                            transaction,
                            commandType: CommandType.Text);
                            // Ids are set before the commit, so if a later insert fails, items
                            // handled earlier keep Ids of rows the rollback removes.
                            item.Id = id;
                        }
                        transaction.Commit();
                    }
                    catch
                    {
                        // After the rollback none of the batch remains, and the original exception
                        // reaches the caller.
                        transaction.Rollback();
                        throw;
                    }
                    return items;
                }
            }
        }

		/// <summary>
		/// Each filter that is set adds one condition, and GetWhere joins them with AND into the
		/// text placed at {0}.
		/// </summary>
		public List<UserActionData> GetList(UserActionRequest actionRequest)
		{
            ArgumentNullException.ThrowIfNull(actionRequest);
            string sql = @"SELECT [Id]
							  ,[UserId]
							  ,[Type]
							  ,[EntityType]
							  ,[Description]
							  ,[Date]
							  ,[Json]
							  ,[Hash]
						  FROM [dbo].[UserActions] with(nolock) {0} {1}";

            using var conn = this.GetConnection();
            var parameters = new DynamicParameters();

            var totalParams = new List<string>();

            if (!string.IsNullOrEmpty(actionRequest.Like))
            {
                totalParams.Add($"[Description] LIKE (@query)");
                // Like is wrapped in % on both sides, so "disk" matches any Description containing
                // it; the value is passed as a parameter.
                parameters.Add("@query", "%" + actionRequest.Like + "%");
            }

            if (actionRequest.TypeCodeIds.FastAny())
            {
                // The id lists are written into the SQL text as comma-separated values, e.g.
                // TypeCodeIds {2, 5} gives [Type] IN (2, 5).
                totalParams.Add($"[Type] IN ({string.Join(", ", actionRequest.TypeCodeIds)})");
            }

            if (actionRequest.EntityTypes.FastAny())
            {
                totalParams.Add($"[EntityType] IN ({string.Join(", ", actionRequest.EntityTypes)})");
            }

            if (actionRequest.UserIds.FastAny())
            {
                totalParams.Add($"[UserId] IN ({string.Join(", ", actionRequest.UserIds)})");
            }

            // StartDate is inclusive and EndDate exclusive, so adjacent ranges sharing a boundary
            // never count a row twice.
            if (actionRequest.StartDate != null)
            {
                totalParams.Add($"[Date] >= @StartDate");
                parameters.Add("@StartDate", actionRequest.StartDate);
            }

            if (actionRequest.EndDate != null)
            {
                totalParams.Add($"[Date] < @EndDate");
                parameters.Add("@EndDate", actionRequest.EndDate);
            }     

            var where = SqlHelper.GetWhere(totalParams, " AND ");
            var limitAndOffset = string.Empty;

            // Paging applies only when Offset or Size is set, with Offset defaulting to 0 and Size
            // to 20, highest Id first; e.g. Offset 40 alone returns the 41st to 60th rows. Without
            // paging no ORDER BY is added, so row order is not specified.
            if (actionRequest.Offset != null || actionRequest.Size != null)
            {
                limitAndOffset = $" ORDER BY Id desc OFFSET {actionRequest.Offset ?? 0} ROWS FETCH NEXT {actionRequest.Size ?? 20} ROWS ONLY";
            }

            var finalSql = string.Format(CultureInfo.InvariantCulture, sql, where, limitAndOffset);

            return conn.Query<UserActionData>(finalSql, parameters,
                commandType: CommandType.Text).ToList();
        }

		/// <summary>
		/// Runs GetList synchronously on the calling thread and returns an already completed task;
		/// the token is checked only once, before the query starts.
		/// </summary>
		public Task<List<UserActionData>> GetListAsync(UserActionRequest actionRequest, CancellationToken cancellationToken = default)
		{
			cancellationToken.ThrowIfCancellationRequested();
			return Task.FromResult(GetList(actionRequest));
		}

        /// <summary>
        /// Builds the same conditions as GetList but no paging, so the count covers all matching
        /// rows; a filter changed in one method must change in the other to keep totals and pages
        /// consistent.
        /// </summary>
        public int Count(UserActionRequest actionRequest)
        {
            ArgumentNullException.ThrowIfNull(actionRequest);
            string sql = @"SELECT COUNT(*) FROM [dbo].[UserActions] with(nolock) {0}";

            using var conn = this.GetConnection();   
            var parameters = new DynamicParameters();
            var totalParams = new List<string>();

            if (!string.IsNullOrEmpty(actionRequest.Like))
            {
                totalParams.Add($"[Description] LIKE (@query)");
                parameters.Add("@query", "%" + actionRequest.Like + "%");
            }

            if (actionRequest.TypeCodeIds.FastAny())
            {
                totalParams.Add($"[Type] IN ({string.Join(", ", actionRequest.TypeCodeIds)})");
            }

            if (actionRequest.EntityTypes.FastAny())
            {
                totalParams.Add($"[EntityType] IN ({string.Join(", ", actionRequest.EntityTypes)})");
            }

            if (actionRequest.UserIds.FastAny())
            {
                totalParams.Add($"[UserId] IN ({string.Join(", ", actionRequest.UserIds)})");
            }

            if (actionRequest.StartDate != null)
            {
                totalParams.Add($"[Date] >= @StartDate");
                parameters.Add("@StartDate", actionRequest.StartDate);
            }

            if (actionRequest.EndDate != null)
            {
                totalParams.Add($"[Date] < @EndDate");
                parameters.Add("@EndDate", actionRequest.EndDate);
            }

            var where = SqlHelper.GetWhere(totalParams, " AND ");

            var finalSql = string.Format(CultureInfo.InvariantCulture, sql, where);

            return conn.ExecuteScalar<int>(finalSql, parameters, commandType: CommandType.Text);
        }

		/// <summary>
		/// Like GetListAsync, checks cancellation once and then counts synchronously.
		/// </summary>
		public Task<int> CountAsync(UserActionRequest actionRequest, CancellationToken cancellationToken = default)
		{
			cancellationToken.ThrowIfCancellationRequested();
			return Task.FromResult(Count(actionRequest));
		}
    }
}
