/*
 * Continues a user delete or block once a data migration task is done. Both tasks named in the
 * message are loaded; if the migration did not end Completed, the dependent task is set to Failed
 * and saved. Otherwise a DeleteUserMessage or BlockUserMessage is built from the migration
 * record's source and target users and published on the bus. Any other dependent task type is only
 * logged.
 */
using System;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Messages.UserData;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Users;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Handlers.UserData;

/// <summary>
/// Продолжает цепочку удаления и блокировки пользователя после успешного завершения
/// задачи переноса данных.
/// </summary>
public sealed class UserDataMigrationCompletedMessageHandler : IMessageHandler<UserDataMigrationCompletedMessage>
{
	private readonly ITaskRepository _taskRepository;
	private readonly IUserDataMigrationsRepository _userDataMigrationsRepository;
	private readonly IBusManager _bus;
	private readonly ILogger<UserDataMigrationCompletedMessageHandler> _logger;

	public UserDataMigrationCompletedMessageHandler(ITaskRepository taskRepository,
		IUserDataMigrationsRepository userDataMigrationsRepository, ISingleRmqBus bus, ILoggerFactory loggerFactory)
	{
		_taskRepository = taskRepository;
		_userDataMigrationsRepository = userDataMigrationsRepository;
		_bus = bus;
		_logger = loggerFactory.CreateLogger<UserDataMigrationCompletedMessageHandler>();
	}

	/// <summary>
	/// Обработка сообщения: публикует команду удаления или блокировки пользователя.
	/// </summary>
	/// <param name="message">Сообщение обработки.</param>
	/// <exception cref="ArgumentNullException">Если сообщение не указано.</exception>
	public void Handle(UserDataMigrationCompletedMessage message)
	{
		ArgumentNullException.ThrowIfNull(message);

		var migrationTask = _taskRepository.Get(message.DataMigrationTaskId);
		var nextTask = _taskRepository.Get(message.NextUserTaskId);

		// Any status but Completed, including CompletedWithErrors or InProgress, fails the next
		// task; e.g. a migration still InProgress leaves the user in place and the delete task
		// Failed.
		if (migrationTask.Status != UserTaskStatus.Completed)
		{
			FailNextTask(nextTask, migrationTask.Status);
			return;
		}

		switch (nextTask.Type)
		{
			case UserTaskType.DeleteUser:
				HandleDeleteUserTask(nextTask, message);
				break;
			case UserTaskType.BlockUser:
				HandleBlockUserTask(nextTask, message);
				break;
			default:
				_logger.LogWarning(
					"Migration for task {MigrationTaskId} completed successfully, but next task {NextTaskId} has unsupported type {NextTaskType}",
					migrationTask.Id, nextTask.Id, nextTask.Type.ToString());
				break;
		}
	}

	private void HandleDeleteUserTask(UserTask nextTask, UserDataMigrationCompletedMessage message)
	{
		// The migration record gives the user to delete (FromUserId) and the user passed as
		// TransferUserId (ToUserId); the acting user comes from the message.
		var migration = _userDataMigrationsRepository.GetByTaskId(message.DataMigrationTaskId);

		var deleteMessage = new DeleteUserMessage
		{
			Task = nextTask,
			UserId = message.ActorUserId,
			DeleteUserId = migration.FromUserId,
			TransferUserId = migration.ToUserId,
			Context = message.Context
		};

		_bus.Publish(deleteMessage);
	}

	private void HandleBlockUserTask(UserTask nextTask, UserDataMigrationCompletedMessage message)
	{
		// Same lookup as for deletion; only the message type and its field names differ.
		var migration = _userDataMigrationsRepository.GetByTaskId(message.DataMigrationTaskId);

		var blockMessage = new BlockUserMessage
		{
			Task = nextTask,
			ActorUserId = message.ActorUserId,
			BlockUserId = migration.FromUserId,
			TransferUserId = migration.ToUserId,
			Context = message.Context
		};

		_bus.Publish(blockMessage);
	}

	private void FailNextTask(UserTask nextTask, UserTaskStatus migrationStatus)
	{
		// Only the dependent task is changed; the migration status appears only in the log.
		nextTask.Status = UserTaskStatus.Failed;
		_taskRepository.Save(nextTask);
		_logger.LogWarning(
			"Migration for task {NextTaskId} did not complete successfully (status {MigrationStatus}), skipping dependent task",
			nextTask.Id, migrationStatus.ToString());
	}
}
