using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Impl;
using System;
using System.Globalization;

namespace Storage.Server.Processing.Handlers.Emails
{
    /// <summary>
    /// Обработчик сообщения обновления папок почтового ящика
    /// </summary>
    public sealed class RefreshEmailFoldersMessageHandler : IMessageHandler<RefreshEmailFoldersMessage>
    {
        #region -- Private --
        #region -- Fields --
        /// <summary>
        /// Both caches are per instance and are given 60 on creation and on every SetValue. A user
        /// or mailbox stays marked until its entry expires.
        /// </summary>
        private readonly ICache<long, User> _userCache = new Cache<long, User>(60);
        private readonly ICache<long, string> _userMailBox = new Cache<long, string>(60);
        private readonly IEmailFetchService _emailFetchService;
        private readonly ILogger _logger;
        private readonly IUserEmailRepository _userEmailRepository;
        #endregion

        #region -- Methods --
        /// <summary>
        /// Returns true only on the first call for an EmailId within the cache lifetime, and marks
        /// the id at the same time. Later calls return false until the entry expires.
        /// </summary>
        private bool CanCall(RefreshEmailFoldersMessage message)
        {
            // This fast path takes no lock. The check is repeated inside the lock so that two
            // callers cannot both see the id as new.
            if (_userMailBox.IsExists(message.EmailId))
            {
                return false;
            }

            lock (_lock)
            {
                if (!_userMailBox.IsExists(message.EmailId))
                {
                    _userMailBox.SetValue(message.EmailId, message.EmailId.ToString(CultureInfo.InvariantCulture), 60);
                    return true;
                }

                return false;
            }
        }
        #endregion
        #endregion

        #region -- Static Fields and Constants --
        /// <summary>
        /// The lock is static, so every handler instance shares it even though the caches are per
        /// instance.
        /// </summary>
        private static readonly object _lock = new();
        #endregion

        #region -- public Methods --
        /// <summary>
        /// Конструктор обработчика сообщения обновления папок почтового ящика
        /// </summary>
        /// <param name="emailFetchService">Сервис обеспечивающий получения почты с почтового сервера</param>
        /// <param name="loggerFactory">Фабрика для объекта лога</param>
        /// <param name="userEmailRepository">Репозиторий работы с почтовыми серверами пользователей</param>
        public RefreshEmailFoldersMessageHandler(IEmailFetchService emailFetchService,
                                                 ILoggerFactory loggerFactory,
                                                 IUserEmailRepository userEmailRepository)
        {
            _logger = loggerFactory.CreateLogger<RefreshEmailFoldersMessageHandler>();
            _emailFetchService = emailFetchService;
            _userEmailRepository = userEmailRepository;
        }

        /// <summary>
        /// Обработка сообщения обновления папок почтового ящика
        /// </summary>
        /// <param name="message">Объект сообщения</param>
        public void Handle(RefreshEmailFoldersMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);

            _logger.LogInformation("Start email Folders");
            // A fetch by EmailId happens only when CanCall returns true. On repeat sightings of
            // an id, the message falls through to the per-user branch instead.
            if (message.EmailId > 0 && CanCall(message))
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Start by EmailId: {MessageEmailId}", message.EmailId);
                }

                _emailFetchService.FetchMailBox(message.EmailId);
            }
            else
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("Start by userId: {UserId}", message.User?.Id);
                }

                var user = message.User;
                
                // Each user's mailboxes are fetched at most once per cache lifetime. The user is
                // cached only after all fetches finish, so an exception leaves the user uncached
                // and a later message will retry.
                if (user is not null && !_userCache.IsExists(user.Id))
                {
                    var mailBoxes = _userEmailRepository.GetByUserId(user.Id);
                    foreach (var mailBox in mailBoxes)
                    {
                        _emailFetchService.FetchMailBox(mailBox.Id);
                    }
                    
                    _userCache.SetValue(user.Id, user, 60);
                }
            }
        }
        #endregion
    }
}
