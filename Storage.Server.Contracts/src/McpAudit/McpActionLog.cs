/*
 * One logged tool call: the user, the ToolName, an EntityTypes value with an optional entity id,
 * an operation type, a result text and an error message, all with public setters.
 */
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.McpAudit;

public sealed class McpActionLog
{
    public long      Id            { get; set; }
    public long      UserId        { get; set; }
    public DateTime  CreatedAt     { get; set; }
    public string    ToolName      { get; set; }
    public EntityTypes EntityType  { get; set; }
    public long?     EntityId      { get; set; }
    public string    OperationType { get; set; }
    public string    Result        { get; set; }
    public string    ErrorMessage  { get; set; }
}
