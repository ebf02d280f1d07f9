/*
 * Imports a batch of external users into one configured customer. Each item is matched to an
 * existing user by external id; if none is found, a user is created with a hashed password and a
 * copied directory set. Any given role is then added. The resolved user and its root directories
 * are written back onto the item, so the message carries the results.
 */
using System;
using System.Collections.Generic;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Documents;
using Storage.Server.Services.ExportUsers;
using Storage.Server.Services.Users;
using User = Storage.Server.Contracts.Models.User;


namespace Storage.Server.Processing.Handlers
{
    /// <summary>
    /// Message body. Each item is both input and output, since ExportUsers fills in its User and
    /// RootDictionary.
    /// </summary>
    public sealed class UserExportDataMessage
    {
        public List<UserExportData> Items { get; set; }
    }
    
    public sealed class UserExportDataMessageHandler : IMessageHandler<UserExportDataMessage>
    {
        private readonly IUserService _userService;
        private readonly IUserRepository _userRepository;
        private readonly ISettings _settings;
        private readonly IDocumentDirectoryRepository _documentDirectoryRepository;
        private readonly IPasswordService _passwordService;
        private readonly IRoleRepository _roleRepository;
        private readonly IDirectoryService _directoryService;
        private readonly ILogger _logger;
        /// <summary>
        /// Customer id given to every created user and used for the directory copy; it comes from
        /// the "customer" setting, with a default of 1.
        /// </summary>
        private int _customerId;

        public UserExportDataMessageHandler(IUserService userService, IUserRepository userRepository,
            ISettings settings, ILoggerFactory loggerFactory, IDocumentDirectoryRepository documentDirectoryRepository,
            IPasswordService passwordService, IRoleRepository roleRepository, IDirectoryService directoryService)
        {
            _settings = settings;
            _documentDirectoryRepository = documentDirectoryRepository;
            _passwordService = passwordService;
            _roleRepository = roleRepository;
            _directoryService = directoryService;
            _logger = loggerFactory.CreateLogger<UserExportDataMessageHandler>();
            _customerId = MessageHandlerSettingsHelper.GetAttIntValue(_settings, "customer", 1);
            _userService = userService;
            _userRepository = userRepository;
        }

        public void Handle(UserExportDataMessage message)
        {
            ArgumentNullException.ThrowIfNull(message, nameof(message));
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Receive export message {ItemsCount}", message.Items.Count);
            }
            ExportUsers(message.Items);
        }

        private void ExportUsers(List<UserExportData> users)
        {
            foreach (var user in users)
            {
                if (_logger.IsEnabled(LogLevel.Information))
                {
                    _logger.LogInformation("start Exported {ExternalId}", user.ExternalId);
                }
                
                var externalId = user.ExternalId;
                var email = user.Email;
                var login = user.Login ?? user.Email ?? user.Phone;

                var contact = new Contact
                {
                    Email = email,
                    ExternalId = externalId,
                    FirstName = user.Firstname,
                    Surname = user.Lastname,
                    Login = email
                };
                
                // Existing users are matched only by external id, and a match is reused as is,
                // with no fields updated.
                var targetUser = _userRepository.GetExternalId(externalId);

                if (targetUser == null)
                {
                    // Without a supplied password, a random GUID string is hashed instead.
                    var passwd = Guid.NewGuid().ToString();
                    if (!string.IsNullOrEmpty(user.Password))
                    {
                        passwd = user.Password;
                    }

                    // The external id is passed to GetHash alongside the password.
                    var passwdHasn = _passwordService.GetHash(passwd, externalId);

                    
                    targetUser = new User
                    {
                        Contact = contact,
                        Email = user.Email,
                        Login = login,
                        Name = contact.GetFullName(),
                        Type = Contracts.Chat.V2.Users.UserType.User,
                        PasswordHash = passwdHasn,
                        CustomerId = _customerId,
                        Status = UserStatus.Active
                    };

                    _userService.SaveUsers(targetUser);

                    // Runs after SaveUsers and takes targetUser.Id from the saved user, so the
                    // user save must come first.
                    _documentDirectoryRepository.Copy(targetUser.Id, _customerId);

                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("user Exported {UserLogin}", targetUser.Login);
                    }
                }
                else
                {
                    if (_logger.IsEnabled(LogLevel.Information))
                    {
                        _logger.LogInformation("Already exists {UserLogin}", targetUser.Login);
                    }
                }

                if (user.Role != null)
                {
                    // Runs for new and existing users alike whenever the item carries a role.
                    _roleRepository.AddUserRole(targetUser.Id, user.Role.Id);
                }

                // Fetched for both new and existing users after the copy step, then stored on the
                // item together with the user.
                var rootDictionary = _directoryService.GetRootDirectories(targetUser, false);
                user.RootDictionary = rootDictionary;

                user.User = targetUser;
            }

        }
        
    }
}
