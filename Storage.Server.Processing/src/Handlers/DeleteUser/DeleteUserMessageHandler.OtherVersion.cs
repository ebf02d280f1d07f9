/*
 * Handles a request to delete a user and drives the whole removal. It first publishes one
 * mailbox-deletion message per mailbox of the deleted user. It then asks the document service to
 * remove that user's directories, and continues only if that succeeds. Next it deletes the user
 * record, its quota relations and any linked contact, and exports the user with Status set to
 * Delete. Finally it records a user action and saves the task as Succeed at 100 percent. A false
 * result from the directory step, or any exception along the way, marks the task Error and saves
 * it, so the task never stays in its incoming state.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Files;
using Storage.Server.Contracts.UserTasks;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Contacts;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.UserQuotas;
using Storage.Server.Services.Documents;
using Storage.Server.Services.ExportUsers;
using Storage.Server.Services.Messages;
using System;
using System.Collections.Generic;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Dal.UserActions.Entities;
using Storage.Server.Services.UserActions;
using Storage.Server.Services.UserActions.Entities;

namespace Storage.Server.Processing.Handlers.DeleteUser
{
    /// <summary>
    /// Обработчик сообщения удаления пользователя
    /// </summary>
    public class DeleteUserMessageHandler : IMessageHandler<DeleteUserMessage>
    {
        private readonly IDocumentService _documentService;
        private readonly ITaskRepository _taskRepository;
        private readonly IUserRepository _userRepository;
        private readonly IContactRepository _contactRepository;
        private readonly IUserEmailRepository _userEmailRepository;
        /// <summary>
        /// Bus used to publish one DeleteUserEmailMessage for each mailbox of the deleted user.
        /// </summary>
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly ILogger _logger;
        /// <summary>
        /// Receives the deleted user after its Status is set to Delete, so the export carries the
        /// deleted state.
        /// </summary>
        private readonly IExportUserOtherSystemService _exportUserOtherSystemService;
        private readonly IQuotaRelationsRepository _quotaRelationsRepository;
        private readonly IUserActionService _userActionService;

        /// <summary>
        /// Конструктор
        /// </summary>
        public DeleteUserMessageHandler(IDocumentService documentService,
                                        ITaskRepository taskRepository,
                                        IUserRepository userRepository,
                                        IUserEmailRepository userEmailRepository,
                                        ISingleRmqBus singleRmqBus,
                                        ILoggerFactory loggerFactory,
                                        IExportUserOtherSystemService exportUserOtherSystemService,
                                        IContactRepository contactRepository,
                                        IQuotaRelationsRepository quotaRelationsRepository,
                                        IUserActionService userActionService)
        {
            _documentService = documentService;
            _taskRepository = taskRepository;
            _userRepository = userRepository;
            _userEmailRepository = userEmailRepository;
            _singleRmqBus = singleRmqBus;
            // The logger category is this handler's type, so entries from every step below share
            // one category.
            _logger = loggerFactory.CreateLogger<DeleteUserMessageHandler>();
            _exportUserOtherSystemService = exportUserOtherSystemService;
            _contactRepository = contactRepository;
            _quotaRelationsRepository = quotaRelationsRepository;
            _userActionService = userActionService;
        }

        /// <summary>
        /// Обработка сообщения удаления пользователя
        /// </summary>
        public void Handle(DeleteUserMessage message)
        {
            // The try block covers every step, so any exception reaches the catch, which logs it
            // and marks the task Error.
            try
            {
                // fromUser is the initiator (message.UserId) and is handed to
                // DeleteAllDirectories; only the deleted user is checked for null below.
                var fromUser = _userRepository.Get(message.UserId);
                var deleteUser = _userRepository.Get(message.DeleteUserId);
                if (deleteUser is null)
                {
                    // This throw leads straight to the catch, which logs it and marks the task
                    // Error, before any mailbox message is published.
                    throw new System.Exception($"Not found user by id {message.DeleteUserId}");
                }

                // Each mailbox of the deleted user gets its own message, so a user with three
                // mailboxes produces three published messages.
                var userEmails = _userEmailRepository.GetByUserId(message.DeleteUserId);
                foreach (var userEmail in userEmails)
                {
                    // Each message carries the mailbox id together with the full deleted user
                    // object.
                    _singleRmqBus.Publish(new DeleteUserEmailMessage
                    {
                        Id = userEmail.Id,
                        User = deleteUser
                    });
                }

                // A false result stops the handler before any record is deleted. The task is
                // marked Error and the method returns without throwing.
                if (!_documentService.DeleteAllDirectories(fromUser, deleteUser))
                {
                    _logger.LogError("Delete user {MessageDeleteUserId} error", message.DeleteUserId);
                    
                    TaskError(message.Task);
                    
                    return;
                }

                // Records are deleted only after the directory step reports success.
                _userRepository.Delete(message.DeleteUserId);

                // Quota relations are removed by entity type User and the deleted user's id.
                _quotaRelationsRepository.Delete(EntityTypes.User, message.DeleteUserId);

                // The contact is deleted only when the user has a linked ContactId; otherwise this
                // step is skipped.
                if (deleteUser.ContactId.HasValue)
                {
                    _contactRepository.Delete(deleteUser.ContactId.Value);
                }
                
                // The status is set on the object loaded earlier, after the repository delete, so
                // the export below sends the user marked as deleted.
                deleteUser.Status = Contracts.Models.UserStatus.Delete;

                // The export receives a list with this single user.
                _exportUserOtherSystemService.SendUsers(new()
                {
                    deleteUser
                });

                // The action is logged before the task is marked succeeded. An exception here goes
                // to the catch, so the task ends as Error even though the user record is already
                // deleted.
                LogDeleteUserAction(message, deleteUser);

                // Success state is written last, only after every earlier step has completed.
                message.Task.Status = UserTaskStatus.Succeed;
                message.Task.Percent = 100;

                _taskRepository.Save(message.Task);
            }
            catch (System.Exception ex)
            {
                // Both the exception and its message text are logged, keyed by the deleted user's
                // id.
                _logger.LogError(ex, "Delete user {MessageDeleteUserId} error, {ExMessage}", message.DeleteUserId, ex.Message);
                
                TaskError(message.Task);
            }
        }

        #region private method

        /// <summary>
        /// Ошибка задачи
        /// </summary>
        private void TaskError(UserTask task)
        {
            // Only Status changes here; Percent keeps whatever value the task already had before
            // it is saved.
            task.Status = UserTaskStatus.Error;

            _taskRepository.Save(task);
        }


        /// <summary>
        /// Логируем удаление пользователя
        /// </summary>
        private void LogDeleteUserAction(DeleteUserMessage message, Contracts.Models.User deleteUser)
        {
            // The transfer target is loaded only when TransferUserId is set; otherwise ToUser
            // stays null in the logged data.
            var toUser = message.TransferUserId is null ? null : _userRepository.Get(message.TransferUserId.Value);
            // The initiator is read again to get CustomerId; if it is not found, CustomerId is
            // left null through the null-conditional.
            var mainUser = _userRepository.Get(message.UserId);
            
            // The action type is DeleteUser when no TransferUserId is given, and
            // DeleteAndTransferToUserUser when one is.
            _userActionService.Save(new List<UserActionData>
            {
                new()
                {
                    // Both UserId and EntityId are the initiator's id; the deleted user appears
                    // only in Obj.FromUser.
                    UserId = message.UserId,
                    EntityType = EntityTypes.User,
                    EntityId = message.UserId,
                    Type = message.TransferUserId is null
                               ? UserActionType.DeleteUser
                               : UserActionType.DeleteAndTransferToUserUser,
                    Date = DateTime.UtcNow,
                    Description = "Удаление пользователя",
                    CustomerId = mainUser?.CustomerId,
                    Obj = new DeleteUserUserActionJson
                    {
                        Context = message.Context,
                        TaskId = message.Task.Id,
                        FromUser = deleteUser,
                        ToUser = toUser
                    }
                }
            });
        }
        #endregion
    }
}
