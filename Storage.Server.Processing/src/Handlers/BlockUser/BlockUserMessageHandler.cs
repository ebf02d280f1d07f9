/*
 * Blocks a user on behalf of a queued user task. Handle loads the user to block, sets its status
 * to Blocked through the user service, records a user action, and then saves the task as Success
 * at 100%. If the user is missing, it logs the error, marks the task as Error and stops. If any
 * step throws, the task is marked as Error and the exception is rethrown. The task object comes
 * from the message and is changed in place before each save.
 */
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Messages;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Storage.Server.Services.Users;

namespace Storage.Server.Processing.Handlers.BlockUser;

/// <summary>
///     Обработчик сообщения блокировки пользователя
/// </summary>
public class BlockUserMessageHandler :
    IMessageHandler<BlockUserMessage>
{
    private readonly ILogger _logger;
    private readonly ITaskRepository _taskRepository;
    private readonly IUserActionService _userActionService;
    private readonly IUserRepository _userRepository;
    private readonly IUserService _userService;


    /// <summary>
    ///     Создает экземпляр обработчика <see cref="BlockUserMessageHandler" />
    /// </summary>
    /// <param name="userService">Сервис для работы с пользователями</param>
    /// <param name="userRepository">Репозиторий пользователей</param>
    /// <param name="loggerFactory">Сервис для доступа к логированию</param>
    public BlockUserMessageHandler(IUserService userService, IUserRepository userRepository, ITaskRepository taskRepository, IUserActionService userActionService, ILoggerFactory loggerFactory)
    {
        _userService = userService;
        _userRepository = userRepository;
        _taskRepository = taskRepository;
        _userActionService = userActionService;
        _logger = loggerFactory.CreateLogger<BlockUserMessageHandler>();
    }


    /// <summary>
    ///     Выполнить блокировку пользователя
    /// </summary>
    /// <param name="message">Сообщение блокировки пользователя</param>
    public void Handle(BlockUserMessage message)
    {
        try
        {
            // A null result is treated as a normal failure: the task is marked as Error but
            // nothing is thrown.
            var blockUser = _userRepository.Get(message.BlockUserId);
            if (blockUser == null)
            {
                _logger.LogError("Block user {MessageBlockUserId} error: user not found", message.BlockUserId);
                TaskError(message.Task);
                return;
            }
            // The status change is done by id through the user service. The entity loaded above is
            // kept only as the snapshot for the action log.
            _userService.ChangeStatus(message.BlockUserId, UserStatus.Blocked);
            // Runs after the status change, so the action is recorded only if ChangeStatus did not
            // throw. If logging throws, the catch marks the task as Error even though the user is
            // already blocked.
            LogBlockUserAction(message, blockUser);
            // The task is saved as Success only after both the status change and the action log
            // have completed.
            message.Task.Status = UserTaskStatus.Success;
            message.Task.Percent = 100;
            _taskRepository.Save(message.Task);
        }
        catch (Exception ex)
        {
            // Logs first, then saves the task as Error in TaskError, then rethrows so the failure
            // also reaches the message-handling pipeline.
            _logger.LogError(ex, "Block user {MessageBlockUserId} error, {ExMessage}", message.BlockUserId, ex.Message);
            TaskError(message.Task);
            throw;
            
        }
    }


    /// <summary>
    ///     Пометить задание как выполненное с ошибкой
    /// </summary>
    /// <param name="task">Задание с ошибкой</param>
    private void TaskError(UserTask task)
    {
        // Changes the status on the message's own task instance and saves it. Progress is left as
        // it was.
        task.Status = UserTaskStatus.Error;
        _taskRepository.Save(task);
    }


    /// <summary>
    ///     Логирует действие блокировки пользователя
    /// </summary>
    /// <param name="message">Сообщение с информацией о блокировке</param>
    /// <param name="blockUser">Пользователь, который получил блокировку</param>
    private void LogBlockUserAction(BlockUserMessage message, User blockUser)
    {
        // The transfer target is loaded only when TransferUserId is set. Otherwise ToUser in the
        // action record is null.
        var user = message.TransferUserId != null ? _userRepository.Get(message.TransferUserId.Value) : null;
        // Loaded only for its CustomerId. If the acting user is not found, the record's CustomerId
        // is null.
        var currentUser = _userRepository.Get(message.ActorUserId);

        _userActionService.Save([
            new Dal.UserActions.Entities.UserActionData
            {
                // The acting user is recorded as the author and the blocked user as the entity.
                // Type becomes BlockUserWithTransfer when a transfer id is present, otherwise
                // BlockUser.
                UserId = message.ActorUserId,
                EntityType = EntityTypes.User,
                EntityId = message.BlockUserId,
                Date = DateTime.UtcNow,
                Type = message.TransferUserId != null ? UserActionType.BlockUserWithTransfer : UserActionType.BlockUser,
                Description = "Блокировка пользователя",
                CustomerId = currentUser?.CustomerId,
                Obj = new BlockUserUserActionJson
                {
                    Context = message.Context,
                    TaskId = message.Task.Id,
                    FromUser = blockUser,
                    ToUser = user
                }
            }
        ]);
    }
}
