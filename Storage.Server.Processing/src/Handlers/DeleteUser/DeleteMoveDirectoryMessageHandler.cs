/*
 * Handles a request to delete a user, optionally handing that user's files to another user first.
 * Handle looks up the users. Without a transfer target it goes straight to SendToDelete. Otherwise
 * it moves the deleted user's MyDocument directory under the receiver's MyDocument directory,
 * records the hierarchy, restores the moved tree and then calls SendToDelete. SendToDelete marks
 * the task half done, forwards the message on the bus and stores a user action record. An
 * exception caught in Handle, or a refused move, marks the task as Error through ErrorTask.
 */
using System.Text.Json;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.Models;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Files;
using Storage.Server.Dal.Files.Entities;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.Documents;
using Storage.Server.Services.Messages;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;
using Microsoft.Extensions.Logging;


namespace Storage.Server.Processing.Handlers.DeleteUser;

public class DeleteMoveDirectoryMessageHandler : IMessageHandler<DeleteMoveDirectoryMessage>
{
    private readonly IBusManager _bus;
    private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
    private readonly IDirectoryHierarchyRepository _directoryHierarchyRepository;
    private readonly Dal.Auth.IUserRepository _userRepository;
    private readonly IDocumentService _documentService;
    private readonly ITaskRepository _taskRepository;
    private readonly IDocumentRepository _documentRepository;
    private readonly IDirectoryService _directoryService;
    private readonly ILogger _logger;
    private readonly IUserActionService _userActionService;

    public DeleteMoveDirectoryMessageHandler(ISingleRmqBus bus, IDocumentDirectoryRepository documentDirectoryRepository, Dal.Auth.IUserRepository userRepository, IDocumentService documentService,
        ITaskRepository taskRepository, ILoggerFactory loggerFactory, IDocumentRepository documentRepository, IDirectoryHierarchyRepository directoryHierarchyRepository, IDirectoryService directoryService, IUserActionService userActionService)
    {
        _bus = bus;
        _documentDirectoryRepository = documentDirectoryRepository;
        _userRepository = userRepository;
        _documentService = documentService;
        _taskRepository = taskRepository;
        _documentRepository = documentRepository;
        _logger = loggerFactory.CreateLogger<DeleteMoveDirectoryMessageHandler>();
        _directoryHierarchyRepository = directoryHierarchyRepository;
        _directoryService = directoryService;
        _userActionService = userActionService;
    }

    public void Handle(DeleteMoveDirectoryMessage message)
    {
        // The not-found checks throw into this block's own catch, which marks the task as Error
        // instead of rethrowing, so Handle itself does not fail.
        try
        {
            _logger.LogInformation($"Start delete user {message.DeleteUserId} with transfer to {message.TransferUserId.GetValueOrDefault()}");
            var deleteUser = _userRepository.Get(message.DeleteUserId);

            if (deleteUser is null)
                throw new Exception($"Not found user {message.DeleteUserId}");

            // With no transfer user, nothing is moved: the deletion is forwarded at once and
            // recorded as a plain DeleteUser action with only the deleted user attached.
            if (!message.TransferUserId.HasValue)
            {
                SendToDelete(message, UserActionType.DeleteUser, deleteUser);
                return;
            }
            
            _logger.LogInformation($"Try to move {message.DeleteUserId} with transfer to {message.TransferUserId.GetValueOrDefault()}");
            
            var handOverUser = _userRepository.Get(message.TransferUserId.Value);
            // The executor is the user who issued the request; here it is only checked to exist
            // and named in the error log.
            var executorUser = _userRepository.Get(message.UserId);

            if (handOverUser is null)
                throw new Exception($"Not found user {message.TransferUserId.Value}");

            if (executorUser is null)
                throw new Exception($"Not found user {message.UserId}");

            // The deleted user may have no MyDocument directory, in which case FirstOrDefault
            // gives null and the move is skipped. The receiver must have one: First throws when
            // none is found, which lands in the catch and fails the task.
            var deleteUserDirectory = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory { Type = DirectoryType.MyDocument, User = deleteUser }).FirstOrDefault();
            var handOverDirectory = _documentDirectoryRepository.GetDirectories(new GetDocumentDirectory { Type = DirectoryType.MyDocument, User = handOverUser }).First();

            _logger.LogInformation($"Found my doc {deleteUserDirectory?.Id}; to: {handOverDirectory?.Id}");
            if (deleteUserDirectory != null)
            {
                // A false result fails the task and returns before SendToDelete, so no delete
                // message is published.
                if (!_directoryService.MoveDirectoryToOwner(deleteUserDirectory.Id, deleteUser, deleteUser.Contact.GetShortName(), handOverDirectory.Id, handOverUser))
                {
                    _logger.LogError($"Can't transfer directory {deleteUserDirectory.Id} to user {handOverUser.Id}. Executor: {executorUser.Id}");
                    ErrorTask(message.Task);
                    return;
                }

                _directoryService.AddHierarchy(handOverDirectory?.Id, deleteUserDirectory.Id); //Добавляем базу, для восстановления.

                // The moved directory is restored recursively, passing the receiver's directory id
                // in a one-element list.
                _directoryService.RecursiveRestore(deleteUserDirectory, new List<long>{ handOverDirectory.Id });
            }

            SendToDelete(message, UserActionType.DeleteUserWithTransfer, deleteUser, handOverUser);
        }
        catch (Exception e)
        {
            _logger.LogError(e, $"Transfer delete user {message.DeleteUserId} files error, {e.Message}");
            ErrorTask(message.Task);
        }
    }

    /// <summary>
    /// Changes the task object taken from the message in place, then saves it.
    /// </summary>
    private void ErrorTask(UserTask task)
    {
        task.Status = UserTaskStatus.Error;
        _taskRepository.Save(task);
    }

    private void SendToDelete(DeleteMoveDirectoryMessage message, UserActionType type, User? fromUser = null, User? toUser = null)
    {
        // Progress is saved at 50 percent before the publish, so it is stored before the next
        // handler receives the message.
        message.Task.Percent = 50;
        _taskRepository.Save(message.Task);
        _bus.Publish<DeleteUserMessage>(message);
        
        // Looked up again only for the customer id; if the executor is missing, the record is
        // saved with a null CustomerId.
        var user = _userRepository.Get(message.UserId);
        
        // This save follows the publish, so if it throws, Handle's catch sets the task to Error
        // after the delete message has already gone out.
        _userActionService.Save(new List<UserActionData>
        {
            new UserActionData
            {
                UserId = message.UserId,
                EntityType = Contracts.EntityTypes.User,
                EntityId = message.UserId,
                CustomerId = user?.CustomerId,
                Date = DateTime.UtcNow,
                Type = type,
                Description = "Удаление пользователя",
                Obj = new DeleteUserUserActionJson
                {
                    Context = message.Context,
                    TaskId = message.Task.Id,
                    FromUser = fromUser,
                    ToUser = toUser,
                }
            }
        });
    }
}
