/*
 * Deletes a user on behalf of a queued user task. It loads the acting user and the user to delete,
 * publishes a DeleteUserEmailMessage for each of the target's mailboxes, and asks the document
 * service to remove all of the target's directories. If that returns false, the task is marked as
 * Error and the user's status is left unchanged. Otherwise the user is set to Deleted, its quota
 * relations and any linked contact are removed, the action is recorded and the task is saved as
 * Success at 100%. Exceptions are logged and turn the task into Error but are not rethrown.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Messages;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers.DeleteUser;

/// <summary>
///     Обработчик сообщения удаления пользователя
/// </summary>
public sealed class DeleteUserMessageHandler : IMessageHandler<DeleteUserMessage>
{
    private readonly IContactRepository _contactRepository;
    private readonly IDocumentService _documentService;
    private readonly ILogger _logger;
    private readonly IQuotaRelationsRepository _quotaRelationsRepository;
    /// <summary>
    /// Carries the per-mailbox delete messages, so mailboxes are removed by a separate handler
    /// rather than here.
    /// </summary>
    private readonly ISingleRmqBus _singleRmqBus;
    private readonly ITaskRepository _taskRepository;
    private readonly IUserActionService _userActionService;
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly IUserRepository _userRepository;
    private readonly IUserService _userService;

    /// <summary>
    ///     Создает экземпляр обработчика
    /// </summary>
    /// <param name="documentService">Сервис для работы с документами</param>
    /// <param name="taskRepository">Репозиторий пользовательских заданий</param>
    /// <param name="userRepository">Репозиторий пользователей</param>
    /// <param name="userService">Сервис для работы с пользователями</param>
    /// <param name="userEmailRepository">Репозиторий электронных почтовых ящиков пользователя</param>
    public DeleteUserMessageHandler(
        IDocumentService documentService,
        ITaskRepository taskRepository,
        IUserRepository userRepository,
        IUserService userService,
        IUserEmailRepository userEmailRepository,
        ISingleRmqBus singleRmqBus,
        ILoggerFactory loggerFactory,
        IContactRepository contactRepository,
        IQuotaRelationsRepository quotaRelationsRepository,
        IUserActionService userActionService)
    {
        _documentService = documentService;
        _taskRepository = taskRepository;
        _userRepository = userRepository;
        _userService = userService;
        _userEmailRepository = userEmailRepository;
        _singleRmqBus = singleRmqBus;
        _logger = loggerFactory.CreateLogger<DeleteUserMessageHandler>();
        _contactRepository = contactRepository;
        _quotaRelationsRepository = quotaRelationsRepository;
        _userActionService = userActionService;
    }

    /// <summary>
    ///     Выполнить удаление пользователя
    /// </summary>
    /// <param name="message">Сообщение удаления пользователя</param>
    public void Handle(DeleteUserMessage message)
    {
        try
        {
            // The acting user is not checked for null and is passed on as is to
            // DeleteAllDirectories.
            var user = _userRepository.Get(message.UserId);
            var deleteUser = _userRepository.Get(message.DeleteUserId);

            // A missing target throws, and the catch turns that into a logged error and an Error
            // task, so nothing else runs.
            if (deleteUser == null) throw new Exception($"Not found user by id {message.DeleteUserId}");

            // Messages are published before directories are removed, so they are already sent even
            // if directory deletion fails below.
            foreach (var emailIdentifier in _userEmailRepository.GetByUserId(message.DeleteUserId))
                _singleRmqBus.Publish(new DeleteUserEmailMessage { Id = emailIdentifier.Id, User = deleteUser });

            // A false result stops the run before any status change, so a later retry starts with
            // the user still in its former status.
            if (!_documentService.DeleteAllDirectories(user, deleteUser))
            {
                _logger.LogError("Delete user {MessageDeleteUserId} error", message.DeleteUserId);
                TaskError(message.Task);
                return;
            }

            // Status, quota relations and contact are changed in this order with no rollback. A
            // throw partway leaves the earlier changes in place while the task becomes Error.
            _userService.ChangeStatus(message.DeleteUserId, UserStatus.Deleted);
            _quotaRelationsRepository.Delete(EntityTypes.User, message.DeleteUserId);
            // ContactId is optional, and only a linked contact is deleted.
            if (deleteUser.ContactId != null) _contactRepository.Delete(deleteUser.ContactId.Value);

            // ChangeStatus works by id, so the in-memory copy is updated here so that the action
            // log records FromUser as Deleted.
            deleteUser.Status = UserStatus.Deleted;
            LogDeleteUserAction(message, deleteUser);
            message.Task.Status = UserTaskStatus.Success;
            message.Task.Percent = 100;
            _taskRepository.Save(message.Task);
        }
        catch (Exception ex)
        {
            // The exception is swallowed after the task is saved as Error, so the caller sees the
            // message as handled normally.
            _logger.LogError(ex, "Delete user {MessageDeleteUserId} error, {ExMessage}", message.DeleteUserId, ex.Message);
            TaskError(message.Task);
        }
    }

    /// <summary>
    /// Changes the status on the message's own task and saves it. Progress is left unchanged.
    /// </summary>
    private void TaskError(UserTask task)
    {
        task.Status = UserTaskStatus.Error;
        _taskRepository.Save(task);
    }

    private void LogDeleteUserAction(DeleteUserMessage message, Contracts.Models.User deleteUser)
    {
        // The transfer target is loaded only when TransferUserId is set. Otherwise ToUser in the
        // record is null.
        var user = message.TransferUserId != null ? _userRepository.Get(message.TransferUserId.Value) : null;
        // Loaded from the acting user's id and used only for CustomerId, which is null if that
        // user is not found.
        var toUser = _userRepository.Get(message.UserId);

        _userActionService.Save([
            new Dal.UserActions.Entities.UserActionData
            {
                // Type is DeleteUserWithTransfer when a transfer id is present, otherwise
                // DeleteUser.
                UserId = message.UserId,
                EntityType = EntityTypes.User,
                EntityId = message.UserId,
                Date = DateTime.UtcNow,
                Type = message.TransferUserId != null ? UserActionType.DeleteUserWithTransfer : UserActionType.DeleteUser,
                Description = "Удаление пользователя",
                CustomerId = toUser?.CustomerId,
                Obj = new DeleteUserUserActionJson
                {
                    Context = message.Context,
                    TaskId = message.Task.Id,
                    FromUser = deleteUser,
                    ToUser = user
                }
            }
        ]);
    }
}
