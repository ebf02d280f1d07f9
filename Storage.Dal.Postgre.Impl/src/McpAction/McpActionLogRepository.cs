/*
 * Writes one MCP action audit record per Add call as a row in the McpActionLog table. It uses
 * Dapper on a connection from RepositoryBase, bound to the storage-server connection name. A new
 * connection is opened and disposed for each call.
 */
using System;
using System.Data;
using Dapper;
using Storage.Server.Contracts;
using Storage.Server.Contracts.McpAudit;
using Storage.Server.Dal;
using Storage.Server.Dal.McpAction;

namespace Storage.Dal.Postgre.Impl.McpAction;

public sealed class McpActionLogRepository : RepositoryBase, IMcpActionLogRepository
{
	public McpActionLogRepository(IConnectionProvider connectionProvider) : base(connectionProvider, ConstsRepositories.StorageServerConnection)
	{
	}

	public void Add(McpActionLog actionLog)
	{
		ArgumentNullException.ThrowIfNull(actionLog);

		var sql = $@" INSERT INTO public.""McpActionLog""  (""UserId"",""CreatedAt"",""ToolName"",""EntityType"",""EntityId"",""OperationType"",""Result"",""ErrorMessage"")  SELECT :UserId,:CreatedAt,:ToolName,:EntityType,:EntityId,:OperationType,:Result,:ErrorMessage  RETURNING *;";

		// EntityType is cast to int, so the database receives the enum's numeric value.
		var parameters = new
		{
			actionLog.UserId,
			actionLog.CreatedAt,
			actionLog.ToolName,
			EntityType = (int)actionLog.EntityType,
			actionLog.EntityId,
			actionLog.OperationType,
			actionLog.Result,
			actionLog.ErrorMessage,
		};
		using var con = GetConnection();
		// ToList makes the query run; the returned rows are not handed back, so actionLog keeps no
		// database-generated values.
		con.Query<McpActionLog>(sql, parameters, commandType: CommandType.Text).ToList();
	}
}
