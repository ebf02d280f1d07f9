/*
 * Refreshes a stored user's contact details from the user info resolved from the message's token.
 * A missing user or an empty info response logs a warning and stops before any change. Otherwise
 * the contact's name parts, email and login are overwritten and the full name is rebuilt. The
 * contact is then saved, followed by the user.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Chat.V2.Contacts.Messages;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Auth.Etd;
using Storage.Server.Services.Users;
using System;

namespace Storage.Server.Processing.Handlers;

public sealed class EtdSyncUserInfoMessageHandler : IMessageHandler<EtdSyncUserInfoMessage>
{
    private readonly IAuth20Service _auth20Service;
    private readonly IUserService _userService;
    private readonly IUserRepository _userRepository;
    private readonly ILogger _logger;

    public EtdSyncUserInfoMessageHandler(IAuth20Service auth20Service, IUserService userService, IUserRepository userRepository, ILogger<EtdSyncUserInfoMessageHandler> logger)
    {
        _auth20Service = auth20Service;
        _userService = userService;
        _userRepository = userRepository;
        _logger = logger;
    }

    public void Handle(EtdSyncUserInfoMessage message)
    {
        ArgumentNullException.ThrowIfNull(message, nameof(message));

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Start sync {MessageUserId}", message.UserId);
        }

        // The user is looked up before the token is used, so no info request is made for an
        // unknown id.
        var dbUser = _userRepository.Get(message.UserId);
        if (dbUser == null)
        {
            _logger.LogWarning("Sync User not found {MessageUserId} ", message.UserId);
            return;
        }

        // Запрос на обновление данных.
        var userInfo = _auth20Service.GetUserInfoFromToken(message.Token);
        if (userInfo == null)
        {
            _logger.LogWarning("UserId: {MessageUserId} empty response", message.UserId);
            return;
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Sync start updating {MessageUserId}; {UserLogin}", message.UserId, dbUser.Login);
        }

        // Обработка номера
        var login = userInfo.PreferredUsername.NormalizePhone();
        // When phone normalization yields nothing, the preferred username is kept as the login
        // unchanged.
        if (string.IsNullOrEmpty(login))
        {
            login = userInfo.PreferredUsername;
        }

        // Contact fields are replaced even when the new values are null, since none of them is
        // checked.
        var contact = dbUser.Contact;
        contact.Email = userInfo.Email;
        contact.Surname = userInfo.Surname;
        contact.FirstName = userInfo.FirstName;
        contact.MiddleName = userInfo.MiddleName;
        contact.Login = login;

        // The full name is computed after the name parts are set, so both the user name and the
        // contact's FullName reflect the new values.
        dbUser.Name = contact.GetFullName();
        contact.FullName = contact.GetFullName();
        _userService.Save([contact]);
        _userService.Update(dbUser);

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("Updated {MessageUserId}; {UserLogin}", message.UserId, dbUser.Login);
        }
    }
}
