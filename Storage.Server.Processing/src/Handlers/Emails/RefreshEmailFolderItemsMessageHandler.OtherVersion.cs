using Bsa.Msa.Common.Services.MessageHandling;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Services.Emails;
using System;
using System.Linq;

namespace Storage.Server.Processing.Handlers.Emails
{
    /// <summary>
    /// Обработчик сообщения обновления элементов в почтовой папке
    /// </summary>
    public sealed class RefreshEmailFolderItemsMessageHandler : IMessageHandler<RefreshEmailFolderItemsMessage>
    {
        private readonly IEmailFolderService _emailFolderService;
        private readonly IEmailFetchService _emailService;

        /// <summary>
        /// Конструктор обработчика сообщения обновления элементов почтовой папки
        /// </summary>
        /// <param name="emailFolderService">Сервис работы с почтовыми папками</param>
        /// <param name="emailFetchServiceService">Сервис работы с почтовыми сообщениями</param>
        public RefreshEmailFolderItemsMessageHandler(IEmailFolderService emailFolderService,
                                                     IEmailFetchService emailFetchServiceService)
        {
            _emailFolderService = emailFolderService;
            _emailService = emailFetchServiceService;
        }

        /// <summary>
        /// Обработка сообщения обновления элементов в почтовой папке
        /// </summary>
        /// <param name="message">Объект сообщения</param>
        public void Handle(RefreshEmailFolderItemsMessage message)
        {
            // Only the message is checked. A null Request or a null User would fail further down.
            ArgumentNullException.ThrowIfNull(message);
            var request = message.Request;
            // If no folders are given, the inbox is used by default. If the user has no inbox,
            // FolderIds stays empty and the refresh still runs.
            if (!request.FolderIds.FastAny())
            {
                var folderId = _emailFolderService.GetEmailFolders(EmailFolderType.Inbox, request.User)
                                                  .FirstOrDefault()?.Id;
                if (folderId != null)
                {
                    // Only the first inbox returned is refreshed.
                    request.FolderIds = new() { folderId.Value };
                }
            }

            _emailService.RefreshMessagesInFolder(request);
        }
    }
}
