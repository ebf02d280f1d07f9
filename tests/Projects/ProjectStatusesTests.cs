using Microsoft.Extensions.Logging.Abstractions;
using Storage.Dal.Postgre.Impl.McpAction;
using Storage.Dal.Postgre.Impl.Projects;
using Storage.Dal.Postgre.Impl.Reads;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.Projects;
using Storage.Server.Services.Impl.McpAudit;
using Storage.Server.Services.Impl.Projects;
using Storage.Server.Services.Projects.Entities;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Projects;

/// <summary>
/// Task statuses of projects and sprints (job 8) through the real ProjectService, its PostgreSQL
/// repositories and ProjectAccessRightService, for the owner of the projects (owners pass without a
/// rights lookup, so the services the status rules do not reach are left out).
/// </summary>
public sealed class ProjectStatusesTests
{
    private readonly User _owner = new() { Id = 900_000_000 + Random.Shared.Next(1_000_000), CustomerId = 1 };
    private readonly ProjectRepository _projects = new(Database.Provider);
    private readonly ProjectSprintRepository _sprints = new(Database.Provider);
    private readonly ProjectTaskRepository _tasks = new(Database.Provider);
    private readonly ProjectService _service;

    public ProjectStatusesTests()
    {
        _service = new ProjectService(_projects, _tasks, new ProjectTaskActivityRepository(Database.Provider),
            new ProjectTaskAttributeRepository(Database.Provider), _sprints, new ProjectAttachmentRepository(Database.Provider),
            null, null, null, null, null, new UserReadRepository(Database.Provider), null,
            new ProjectAccessRightService(null, _projects, _sprints), new ProjectCacheService(),
            new ProjectSettingsService(new ProjectSettingsRepository(Database.Provider)), null, null, null, null,
            new McpAuditService(new McpActionLogRepository(Database.Provider), new RequestSourceContext(), NullLoggerFactory.Instance),
            null, null, NullLogger<ProjectService>.Instance);
    }

    [Fact]
    public void SubprojectsUseTheStatusesOfTheirDefaultProjectAndADeletedStatusMovesItsTasks()
    {
        var root = _service.Save(new ProjectModel
        {
            Name = "Statuses " + _owner.Id,
            TaskStatuses =
            [
                new ProjectStatusType { Name = "Open", Type = 2, Order = 1 },
                new ProjectStatusType { Name = "Doing", Type = 2, Order = 2 },
                new ProjectStatusType { Name = "Closed", Type = 5, Order = 3 },
            ]
        }, _owner);
        // The child is stored directly: creating a subproject through Save also copies the parent's
        // shares, which takes the access rights service that this test leaves out.
        var child = _projects.Save(new Project
        {
            Name = "Child " + _owner.Id, Key = "C" + _owner.Id, ParentId = root.Id, RootProjectId = root.Id,
            OwnerId = _owner.Id, CustomerId = _owner.CustomerId, State = ProjectState.Active, Order = 1
        });

        // The child has no custom statuses, so it offers those of its root; the first one of the
        // kind new tasks get became the default.
        var offered = _service.GetStatusTypes(new ProjectEntityStatusesRequest { EntityIds = [child.Id], EntityType = EntityTypes.Project }, _owner);
        Assert.All(offered, x => Assert.Equal(root.Id, x.EntityId));
        var open = offered.Single(x => x.Name == "Open");
        var doing = offered.Single(x => x.Name == "Doing");
        var closed = offered.Single(x => x.Name == "Closed");
        Assert.True(open.IsDefault);

        var sprint = _service.Save(new SprintModel { Name = "Sprint 1", ProjectId = child.Id }, _owner);
        Assert.Equal(ProjectState.ReadyToDo, sprint.State);
        Assert.Equal(sprint.Id, _service.GetSprint("Sprint 1", child.Id).Id);

        var task = _tasks.Save(new ProjectTask
        {
            Title = "Task", Key = "T" + _owner.Id, ProjectId = child.Id, SprintId = sprint.Id, AuthorId = _owner.Id,
            Status = doing.Id, State = ProjectState.Active
        });
        Assert.False(_service.IsStatusOutOfContext(task.Id, sprint.Id, _owner));

        // The default moves with ChangeProjectDefaultStatus, but only to a status of that entity.
        Assert.True(_service.ChangeProjectDefaultStatus(root.Id, EntityTypes.Project, doing.Id, _owner).IsDefault);
        var foreign = Assert.Throws<ApiException>(() => _service.ChangeProjectDefaultStatus(child.Id, EntityTypes.Project, doing.Id, _owner));
        Assert.Equal(ApiStatusCode.NotAcceptable, foreign.Code);

        // Deleting a status moves its tasks to the replacing one; a status can not replace itself.
        var self = Assert.Throws<ApiException>(() => _service.DeleteStatus(doing.Id, doing.Id, _owner));
        Assert.Equal(ApiStatusCode.BadRequest, self.Code);
        _service.DeleteStatus(doing.Id, closed.Id, _owner);
        Assert.Equal(closed.Id, _tasks.GetById(task.Id, _owner).Status);
        var left = _service.GetStatusTypes(new ProjectEntityStatusesRequest { EntityIds = [root.Id], EntityType = EntityTypes.Project }, _owner);
        Assert.DoesNotContain(left, x => x.Id == doing.Id);
        // The deleted default left the kind without one: the remaining status of that kind took over.
        Assert.True(left.Single(x => x.Id == open.Id).IsDefault);

        // A status of another project is out of the sprint's context.
        var other = _service.Save(new ProjectModel
        {
            Name = "Other " + _owner.Id,
            TaskStatuses = [new ProjectStatusType { Name = "Elsewhere", Type = 2, Order = 1 }]
        }, _owner);
        var elsewhere = _service.GetStatusTypes(new ProjectEntityStatusesRequest { EntityIds = [other.Id], EntityType = EntityTypes.Project }, _owner).Single(x => x.Name == "Elsewhere");
        task.Status = elsewhere.Id;
        _tasks.Save(task);
        Assert.True(_service.IsStatusOutOfContext(task.Id, sprint.Id, _owner));
    }
}
