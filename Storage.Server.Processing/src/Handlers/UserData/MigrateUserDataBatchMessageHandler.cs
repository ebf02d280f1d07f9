/*
 * Expands a batch migration message into one child migration per user pair. It acts only while the
 * batch task is Running, first moving it to ReadyForProcessing, and loads every user involved in
 * one query. For each pair it saves a child DataMigration task and adds a migration record that
 * snapshots both users' names and emails. It then publishes a MigrateUserDataMessage that points
 * at the child task and that record. If anything throws, the batch is marked Error, logged and
 * rethrown; children already saved and published remain.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Messages.UserData;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Users;
using Storage.Server.Dal.Users.Models;

namespace Storage.Server.Processing.Handlers.UserData;

public sealed class MigrateUserDataBatchMessageHandler
    : IMessageHandler<MigrateUserDataBatchMessage>
{
    private readonly ITaskRepository _taskRepository;
    private readonly IUserDataMigrationsRepository _userDataMigrationsRepository;
    private readonly IUserRepository _userRepository;
    private readonly IBusManager _bus;
    private readonly ILogger<MigrateUserDataBatchMessageHandler> _logger;

    public MigrateUserDataBatchMessageHandler(
        ITaskRepository taskRepository,
        IUserDataMigrationsRepository userDataMigrationsRepository,
        IUserRepository userRepository,
        ISingleRmqBus bus,
        ILoggerFactory loggerFactory)
    {
        _taskRepository = taskRepository;
        _userDataMigrationsRepository = userDataMigrationsRepository;
        _userRepository = userRepository;
        _bus = bus;
        _logger = loggerFactory.CreateLogger<MigrateUserDataBatchMessageHandler>();
    }

    public void Handle(MigrateUserDataBatchMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        var batchTask = _taskRepository.Get(message.BatchTaskId);
        // Any other status makes the message a no-op, so a redelivered message whose batch already
        // moved past Running creates no duplicate children.
        if (batchTask.Status != UserTaskStatus.Running)
            return;

        // The status change is saved before any child is created, so the Running check above fails
        // for later deliveries.
        batchTask.Status = UserTaskStatus.ReadyForProcessing;
        _taskRepository.Save(batchTask);

        // Pairs (1→2) and (1→3) give the ids [1, 2, 3], so the users are fetched once for the
        // whole batch.
        var userIds = message.Pairs
            .Select(x => x.FromUserId)
            .Concat(message.Pairs.Select(x => x.ToUserId))
            .Distinct()
            .ToList();

        var usersById = _userRepository.GetByIds(userIds).ToDictionary(x => x.Id);

        try
        {
            foreach (var pair in message.Pairs)
            {
                // Each child task is owned by the actor, parented to the batch task and starts as
                // Running.
                var task = _taskRepository.Save(new UserTask
                {
                    UserId = message.ActorUserId,
                    ParentId = message.BatchTaskId,
                    Type = UserTaskType.DataMigration,
                    Status = UserTaskStatus.Running
                });

                // A user missing from the lookup leaves its name and email null in the record
                // instead of failing the pair.
                usersById.TryGetValue(pair.FromUserId, out var fromUser);
                usersById.TryGetValue(pair.ToUserId, out var toUser);

                var model = _userDataMigrationsRepository.Add(new UserDataMigrationModel
                {
                    ProcessTaskId = task.Id,
                    BatchTaskId = message.BatchTaskId,
                    FromUserId = pair.FromUserId,
                    FromUserName = fromUser?.Name,
                    FromUserEmail = fromUser?.Email,
                    ToUserId = pair.ToUserId,
                    ToUserName = toUser?.Name,
                    ToUserEmail = toUser?.Email,
                    MigrationType = pair.Mode,
                    ActorUserId = message.ActorUserId,
                    NextUserTaskId = pair.NextUserTaskId,
                    StartTime = DateTime.UtcNow
                });

                // The message carries both the child task id and the record id, plus the batch
                // context, to the per-pair handler.
                _bus.Publish(new MigrateUserDataMessage
                {
                    DataMigrationTaskId = task.Id,
                    MigrationRecordId = model.Id,
                    Context = message.Context
                });
            }
        }
        catch (Exception ex)
        {
            // Error overwrites the ReadyForProcessing status that was saved earlier.
            batchTask.Status = UserTaskStatus.Error;
            _taskRepository.Save(batchTask);
            _logger.LogError(ex, "Migrate user data batch with task id \"{BatchTaskId}\" error: \"{Message}\"", message.BatchTaskId, ex.Message);

            throw;
        }
    }
}
