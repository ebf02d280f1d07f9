/*
 * Carries a ProjectTaskActivity, a ProjectTask, its OldProjectTask counterpart, and the User; all
 * four are plain settable references.
 */
using Storage.Server.Contracts.Projects;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Contracts.Messages;

public sealed class ProjectTaskChangedMessage
{
    public ProjectTaskActivity ProjectTaskActivity { get; set; }
    public ProjectTask         ProjectTask         { get; set; }
    public User                User                { get; set; }
    public ProjectTask         OldProjectTask      { get; set; }
}
