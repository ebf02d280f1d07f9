/*
 * Turns an authorization-history message into an AuthUserAction record and saves it through the
 * repository. When the message carries a user-agent string, the record also gets the OS, browser
 * and a phone-or-desktop device kind parsed from that string.
 */
using System;
using System.Globalization;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Messages;
using UAParser;

namespace Storage.Server.Processing.Handlers
{
    /// <summary>
    /// Обработчик события добавления записи истории авторизации
    /// </summary>
    [Obsolete("Не используется")]
    public class AddUserAuthHistoryMessageHandler : IMessageHandler<AddUserAuthHistoryMessage>
    {
        private readonly IAuthUserActionsRepository _authUserActionsRepository;
        private readonly ISingleRmqBus _bus;

        /// <summary>
        /// Инициализирует экземпляр класса <see cref="AddUserAuthHistoryMessageHandler"/>
        /// </summary>
        /// <param name="authUserActionsRepository">Репозиторий действий пользователей авторизации</param>
        /// <param name="bus">Шина сообщений</param>
        public AddUserAuthHistoryMessageHandler(IAuthUserActionsRepository authUserActionsRepository,
            ISingleRmqBus bus)
        {
            _authUserActionsRepository = authUserActionsRepository;
            _bus = bus;
        }

        /// <summary>
        /// Обработать сообщение
        /// </summary>
        /// <param name="message"> Сообщение AddUserAuthHistoryMessage </param>
#pragma warning disable CS0612
        public void Handle(AddUserAuthHistoryMessage message)
#pragma warning restore CS0612
        {
            // A null message throws here, before any field is read, so no partial record is built.
            ArgumentNullException.ThrowIfNull(message);
            var action = new AuthUserAction
            {
                Ip = message.Ip,
                UserId = message.UserId,
                Login = message.Login,
                Date = message.Date,
                AuthActionType = message.AuthActionType
            };
            // A null or empty user agent skips parsing, so Os, Browser and DeviceType keep
            // whatever defaults AuthUserAction gives them.
            if (!string.IsNullOrEmpty(message.UserAgent))
            {
                // The parser is built from the UAParser library's bundled default rules.
                var uaParser = Parser.GetDefault();
                var clientInfo = uaParser.Parse(message.UserAgent);
                action.Os = clientInfo.OS.ToString();
                action.Browser = clientInfo.UA.ToString();
                // Upper-casing with the invariant culture, then comparing ordinally, makes the
                // match ignore case. For example, an iPhone agent containing "Mobile/15E148" gives
                // Phone, while an agent without the word "mobile" gives Desktop.
                action.DeviceType = message.UserAgent.ToUpper(CultureInfo.InvariantCulture)
                    .Contains("MOBILE", StringComparison.Ordinal) ? DeviceKindType.Phone : DeviceKindType.Desktop;
            }

            _authUserActionsRepository.Add(action);
        }
    }
}
