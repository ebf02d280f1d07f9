/*
 * Carries a ProjectSprint and an OldProjectSprint, so both sprint states travel in one message,
 * together with the User.
 */
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;

namespace Storage.Server.Contracts.Messages;

public sealed class ProjectSprintChangeMessage
{
    public ProjectSprint ProjectSprint    { get; set; }
    public User          User             { get; set; }
    public ProjectSprint OldProjectSprint { get; set; }
}
