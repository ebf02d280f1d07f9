/*
 * Tests mailbox folder deletion on PostgreSQL with the real repositories and the Autofac-built
 * bus. The constructor wires EmailTasksRegistrationService into an EmailFolderDeleteScheduler.
 * AddFolder inserts folders with SQL, and TaskIds and Info read back the tasks the scheduler
 * registered. All rows use this instance's random UserEmailId, so Dispose can remove exactly them.
 */
using Autofac;
using Bsa.Msa.Autofac;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Dapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Storage.Dal.Postgre.Impl;
using Storage.Dal.Postgre.Impl.Emails;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.BackgroundTasks;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal;
using Storage.Server.Dal.Emails;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Impl.Emails;
using Storage.Server.Tests.Dal;
using Xunit;

namespace Storage.Server.Tests.Email;

/// <summary>
/// Deleting mailbox folders the EmailController way: EmailFolderDeleteScheduler and
/// EmailTasksRegistrationService over the PostgreSQL EmailFolders and EmailBackgroundTasks, with the
/// in-process bus.
/// </summary>
public sealed class FolderDeleteSchedulingTests : IDisposable
{
    /// <summary>
    /// Drawn at random from a high range for each instance, and xUnit creates a new instance per
    /// test.
    /// </summary>
    private readonly long _userEmailId = Random.Shared.NextInt64(1_000_000_000_000, long.MaxValue);
    private readonly IContainer _container;
    private readonly EmailFolderRepository _folders = new(Database.Provider);
    private readonly EmailBackgroundTaskRepository _tasks = new(Database.Provider);
    private readonly EmailFolderDeleteScheduler _scheduler;

    public FolderDeleteSchedulingTests()
    {
        var builder = new ContainerBuilder();
        // No IConfiguration of its own: the bus installer would hand it to the whole process (MsaConfiguration), whose
        // settings the hosts of test classes running beside this one read.
        builder.RegisterInstance<ILoggerFactory>(NullLoggerFactory.Instance);
        // An open generic registration, so any ILogger<T> the installed services need resolves to
        // a Logger<T> over the null factory.
        builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>));
        // Registers the bus services; ISingleRmqBus is resolved from the built container below.
        AutofacContainerInstaller.InstallServices(builder);
        _container = builder.Build();
        var sessions = new SessionProvider(Database.Provider);
        // The same SessionProvider fills two constructor parameters.
        var registration = new EmailTasksRegistrationService(NullLogger<EmailTasksRegistrationService>.Instance, _tasks,
            sessions, _container.Resolve<ISingleRmqBus>(), sessions, _folders);
        _scheduler = new EmailFolderDeleteScheduler(registration, _folders, new EmailFolderDeleteOptions(),
            NullLogger<EmailFolderDeleteScheduler>.Instance);
    }

    [Fact]
    public void DeletedSubtreeIsHiddenAndGetsOneTaskWhoseModeDependsOnTrash()
    {
        var work = AddFolder("Work", EmailFolderType.Custom, null);
        var reports = AddFolder("Reports", EmailFolderType.Custom, work.Id);

        // A mailbox without Trash cannot delete a folder: the task needs the trash id.
        var error = Assert.Throws<ApiException>(() => _scheduler.ScheduleUserDelete(work, null));
        Assert.Contains("trash folder", error.Message);
        // The failure leaves no task behind.
        Assert.Empty(TaskIds());

        var trash = AddFolder("Trash", EmailFolderType.Trash, null);
        var old = AddFolder("Old", EmailFolderType.Custom, trash.Id);

        // Outside Trash: the whole subtree is marked and one task moves its messages to Trash.
        _scheduler.ScheduleUserDelete(work, null);
        // GetByEmailId no longer returns the marked folders. reports being hidden too shows that
        // the whole subtree was marked, not only its root.
        var visible = _folders.GetByEmailId(_userEmailId).Select(x => x.Id).ToList();
        Assert.DoesNotContain(work.Id, visible);
        Assert.DoesNotContain(reports.Id, visible);
        var moveTask = Assert.Single(TaskIds());
        var moveInfo = Info(moveTask);
        // One task for the subtree's root carries both the root and the Trash folder id; reports
        // gets no task of its own.
        Assert.Equal((work.Id, trash.Id, EmailFolderDeleteMode.MoveToTrash), (moveInfo.RootFolderId, moveInfo.TrashFolderId, moveInfo.Mode));
        var stored = _tasks.GetById(moveTask)!;
        // The stored row is already Running right after scheduling.
        Assert.Equal((EmailBackgroundTaskType.DeleteEmailFolder, BackgroundTaskStatus.Running), (stored.Type, stored.Status));

        // Deleting the same folder again registers nothing: it is already being deleted.
        _scheduler.ScheduleUserDelete(work, null);
        Assert.Single(TaskIds());

        // Inside Trash: removed for good.
        _scheduler.ScheduleUserDelete(old, null);
        // Exactly one task besides the move task is new, and the move task is still there.
        var hardTask = Assert.Single(TaskIds(), x => x != moveTask);
        Assert.Equal((old.Id, EmailFolderDeleteMode.HardDelete), (Info(hardTask).RootFolderId, Info(hardTask).Mode));
    }

    [Fact]
    public void HardDeleteOfAParentAndItsChildRegistersOnlyTheParent()
    {
        var parent = AddFolder("Parent", EmailFolderType.Custom, null);
        var child = AddFolder("Child", EmailFolderType.Custom, parent.Id);
        var other = AddFolder("Other", EmailFolderType.Custom, null);

        // The child comes first and is also covered by its parent. This mailbox has no Trash
        // folder, yet unlike ScheduleUserDelete this call does not fail.
        _scheduler.ScheduleHardDelete(_userEmailId, new[] { child.Id, parent.Id }, null);

        var info = Info(Assert.Single(TaskIds()));
        // The hard delete carries trash id 0.
        Assert.Equal((parent.Id, 0L, EmailFolderDeleteMode.HardDelete), (info.RootFolderId, info.TrashFolderId, info.Mode));
        // Both parent and child are hidden; only the untouched folder is still returned.
        Assert.Equal(new[] { other.Id }, _folders.GetByEmailId(_userEmailId).Select(x => x.Id).ToArray());
    }

    private EmailFolder AddFolder(string name, EmailFolderType type, long? parentId)
    {
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        // Every folder gets OwnerId 1 and its name as Path; a null parentId makes a top-level
        // folder.
        var id = connection.ExecuteScalar<long>(
            @"INSERT INTO public.""EmailFolders"" (""Name"", ""OwnerId"", ""ParentId"", ""Type"", ""UserEmailId"", ""Status"", ""Path"", ""Version"")
              VALUES (:name, 1, :parentId, :type, :userEmailId, 0, :name, 1) RETURNING ""Id""",
            new { name, parentId, type = (int)type, userEmailId = _userEmailId });
        // Reading the folder back through the repository gives an EmailFolder with the Id that the
        // insert returned.
        return _folders.GetByEmailId(_userEmailId).Single(x => x.Id == id);
    }

    private List<long> TaskIds()
    {
        using var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection);
        return connection.Query<long>(@"SELECT ""Id"" FROM public.""EmailBackgroundTasks"" WHERE ""UserEmailId"" = :id ORDER BY ""Id""",
            new { id = _userEmailId }).ToList();
    }

    /// <summary>
    /// The task's Payload holds the serialized EmailFolderDeleteTaskInfo.
    /// </summary>
    private EmailFolderDeleteTaskInfo Info(long taskId) =>
        EmailTaskInfoPayloadSerializer.DeserializeEmailFolderDeleteTaskInfo(_tasks.GetById(taskId)!.Payload);

    /// <summary>
    /// Runs after each test: it removes this mailbox's tasks and folders, then disposes the
    /// container and the bus it built.
    /// </summary>
    public void Dispose()
    {
        using (var connection = Database.Provider.GetConnection(ConstsRepositories.StorageServerConnection))
        {
            connection.Execute(@"DELETE FROM public.""EmailBackgroundTasks"" WHERE ""UserEmailId"" = :id", new { id = _userEmailId });
            connection.Execute(@"DELETE FROM public.""EmailFolders"" WHERE ""UserEmailId"" = :id", new { id = _userEmailId });
        }

        _container.Dispose();
    }
}
