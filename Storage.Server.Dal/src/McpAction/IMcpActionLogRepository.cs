using Storage.Server.Contracts.McpAudit;

namespace Storage.Server.Dal.McpAction;

/// <summary>
/// Audit log of actions taken through the MCP interface.
/// </summary>
public interface IMcpActionLogRepository
{
    void Add(McpActionLog actionLog);
}
