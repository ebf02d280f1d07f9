/*
 * Request to export a single task, addressed by the nullable Id or Key, with a user, an export
 * format and two boolean switches.
 */
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Projects;
public sealed class ExportProjectTaskRequest
{
    public long? Id { get; set; }
    public string? Key { get; set; }
    public User? User { get; set; }
    public bool IsImmediately { get; set; }
    public bool IsShort { get; set; }
    public TaskExportFormat ExportFormat { get; set; }
}
