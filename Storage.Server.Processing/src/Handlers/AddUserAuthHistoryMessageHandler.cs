/*
 * Turns an AddUserAuthHistoryMessage into an AuthUserAction record and stores it through the
 * actions repository. Ip, UserId, Login, Date and AuthActionType are copied as they are. When a
 * user agent string is present, UAParser supplies the OS and browser text, and a separate
 * substring check picks the device kind. Each message causes exactly one Add call.
 */
namespace Storage.Server.Processing.Handlers;

#region using;

using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Messages;
using System;
using System.Globalization;
using UAParser;

#endregion

/// <summary>
/// Обработчик сообщений для записи истории взаимодействия пользователей с системой.
/// </summary>
[Obsolete("Не используется")]
public class AddUserAuthHistoryMessageHandler : IMessageHandler<AddUserAuthHistoryMessage>
{
    private readonly IAuthUserActionsRepository _authUserActionsRepository;
    private readonly ISingleRmqBus _bus;

    /// <summary>
    /// Инициализирует новый экземпляр класса <see cref="AddUserAuthHistoryMessageHandler"/>.
    /// </summary>
    /// <param name="authUserActionsRepository">Репозиторий истории взаимодействия пользователей с системой.</param>
    /// <param name="bus">Сингл шина.</param>
    public AddUserAuthHistoryMessageHandler(
        IAuthUserActionsRepository authUserActionsRepository,
        ISingleRmqBus bus)
    {
        _authUserActionsRepository = authUserActionsRepository;
        _bus = bus;
    }

    /// <summary>
    /// Обрабатывает сообщение.
    /// </summary>
    /// <param name="message">Сообщение.</param>
    public void Handle(AddUserAuthHistoryMessage message)
    {
        // A null message throws here, so nothing is written to the repository.
        ArgumentNullException.ThrowIfNull(message);

        var history = new AuthUserAction
        {
            Ip = message.Ip, 
            UserId = message.UserId,
            Login = message.Login,
            Date = message.Date,
            AuthActionType = message.AuthActionType,
        };

        // If the agent is null or empty, Os, Browser and DeviceType keep whatever values a new
        // AuthUserAction starts with.
        if (!string.IsNullOrEmpty(message.UserAgent))
        {
            var info = Parser.GetDefault().Parse(message.UserAgent);
            history.Os = info.OS.ToString();
            history.Browser = info.UA.ToString();
            // The device kind does not come from the parser. The agent is upper-cased with
            // invariant culture and searched ordinally for "MOBILE", so an agent containing
            // "Mobile Safari" gives Mobile, and any agent without that word gives Desktop.
            history.DeviceType = message.UserAgent.ToUpper(CultureInfo.InvariantCulture)
                .Contains("MOBILE", StringComparison.Ordinal)
                    ? DeviceKindType.Mobile
                    : DeviceKindType.Desktop;
        }

        _authUserActionsRepository.Add(history);
    }
}
