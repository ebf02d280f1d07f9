/*
 * Bundles an ExportProjectTaskRequest, a UserTask and a dictionary of ProjectAttachmentContainer
 * values keyed by long ids; each member stays null until assigned.
 */
using Storage.Server.Contracts.Entities.Projects;
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class ExportProjectTaskToPdfMessage
{
    public ExportProjectTaskRequest Request { get; set; }

    public UserTask Task { get; set; }

    public Dictionary<long, ProjectAttachmentContainer> Attachments { get; set; }
}
