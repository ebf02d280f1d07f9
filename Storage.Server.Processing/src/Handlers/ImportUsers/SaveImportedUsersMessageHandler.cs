/*
 * Registers each imported user through the registration service, one request after another, so
 * that one failing user does not stop the rest. A null message or a null request list is ignored.
 */
using System;
using Bsa.Msa.Common.Services.MessageHandling;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Exceptions;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Messages;

namespace Storage.Server.Processing.Handlers.ImportUsers;

/// <summary>
/// Обработчик сообщений для сохранения импортированных пользователей
/// </summary>
public sealed class SaveImportedUsersMessageHandler : IMessageHandler<SaveImportedUsersMessage>
{
    private readonly ILogger _logger;
    private readonly IRegistrationService _registrationService;

    /// <summary>
    /// Обработчик сообщений для сохранения импортированных пользователей
    /// </summary>
    public SaveImportedUsersMessageHandler(ILoggerFactory loggerFactory, IRegistrationService registrationService)
    {
        _logger = loggerFactory.CreateLogger(GetType());
        _registrationService = registrationService;
    }

    /// <inheritdoc/>
    public void Handle(SaveImportedUsersMessage message)
    {
        if (message?.Requests is null)
            return;
        
        foreach (var request in message.Requests)
        {
            try
            {
                // A Conflict ApiException means the login already exists; it is logged at
                // Information level and the loop moves on. Any other ApiException is rethrown and
                // goes straight to the outer catch, because sibling catch clauses never see it.
                // Other exceptions are logged here, then again by the outer catch with the
                // customer id and external id.
                try
                {
                    _registrationService.AddUserByAdmin(request);
                }
                catch (ApiException e)
                {
                    if (e.Code != Storage.Server.Common.Consts.ApiStatusCode.Conflict)
                        throw;

                    if (_logger.IsEnabled(LogLevel.Information))
                        _logger.LogInformation("User {DataLogin} is exists", request.Login);
                    
                    continue; //Скорее всего повторная отправка на обработку. Пропускаем, чтобы данные повторно не переотсылались 
                }
                catch (Exception e)
                {
                    _logger.LogError(e, "User {DataLogin}; {EMessage}", request.Login, e.Message);
                    throw;
                }
            }
            catch (Exception e)
            {
                // The outer catch swallows the error, so the loop continues with the next request.
                _logger.LogError(e, "CustomerId:{MessageCustomerId};Save {DataExternalId} user error:{ExMessage}",
                    message.CustomerId, request.ExternalId, e.Message);
            }
        }
    }
}
