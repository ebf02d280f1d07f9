/*
 * Contract that records one McpActionLog action for each Log call.
 */
using Storage.Server.Contracts.Locks;
using Storage.Server.Contracts.McpAudit;

namespace Storage.Server.Services.McpAudit;

public interface IMcpAuditService
{
    void Log(McpActionLog action);
}
