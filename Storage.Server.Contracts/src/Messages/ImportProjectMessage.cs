/*
 * Pairs an ImportProjectRequest with a UserTask; both stay null until assigned.
 */
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.UserTasks;

namespace Storage.Server.Contracts.Messages;

public sealed class ImportProjectMessage
{
    public ImportProjectRequest Request { get; set; }
    public UserTask             Task    { get; set; }
}
