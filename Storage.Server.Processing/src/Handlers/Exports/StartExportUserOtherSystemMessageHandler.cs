/*
 * Starts a full export to the other system when the cached team settings are enabled. All
 * customers are published first as ExportCustomerOtherSystemMessage and then all user ids as
 * ExportUserOtherSystemMessage, both in batches of 100. Each user batch is resolved to user
 * objects before it is published, so downstream handlers receive complete users.
 */
using System;
using System.Collections.Generic;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Auth;
using Storage.Server.Services.Messages;
using Storage.Server.Services.Settings;
using System.Linq;
using Storage.Server.Contracts.Models;
using Bsa.Msa.Common.Services.MessageHandling;

namespace Storage.Server.Processing.Handlers.Exports
{
    /// <summary>
    /// Обработчик сообщения <see cref="StartExportUserOtherSystemMessage"/>.<br/>
    /// Начало экспорта пользователей в другую систему
    /// </summary>
    public sealed class StartExportUserOtherSystemMessageHandler : IMessageHandler<StartExportUserOtherSystemMessage>
    {
        private readonly IUserRepository _userRepository;
        private readonly ICustomerRepository _customerRepository;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly ICommonSettingsService _commonSettingsService;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public StartExportUserOtherSystemMessageHandler(IUserRepository userRepository, ISingleRmqBus singleRmqBus,
            ISettings settings, ICommonSettingsService commonSettingsService, ICustomerRepository customerRepository)
        {
            _userRepository = userRepository;
            _singleRmqBus = singleRmqBus;
            _commonSettingsService = commonSettingsService;
            _customerRepository = customerRepository;
        }

        /// <inheritdoc />
        public void Handle(StartExportUserOtherSystemMessage message)
        {
            // If settings, TeamSettings or IsEnabled are missing or not true, nothing is
            // published.
            if (_commonSettingsService.GetCacheSettings()?.TeamSettings?.IsEnabled == true)
            {
                var customers = _customerRepository.All();
                // Customers are published before users, each batch as its own message.
                Send(customers, (items) =>
                {
                    _singleRmqBus.Publish(new ExportCustomerOtherSystemMessage
                        { Customers = items.ToList() });
                });
                var usersIds = _userRepository.GetAll();
                // Each batch holds up to 100 user ids, which GetByIds turns into users at publish
                // time.
                Send(usersIds, (items) =>
                {
                    _singleRmqBus.Publish(new ExportUserOtherSystemMessage
                    { Items = _userRepository.GetByIds(items.ToList()) });
                });
            }
        }

        /// <summary>
        /// Pages through items with Skip and Take, 100 at a time; 250 items give batches of 100,
        /// 100 and 50, and the empty fourth page stops the loop. Because the first batch is sent
        /// before the count is checked, an empty source still calls action once with an empty list.
        /// </summary>
        private void Send<T>(IEnumerable<T> items, Action<IEnumerable<T>> action)
        {
            var skip = 0;
            var take = 100;
            var res = items.Skip(skip).Take(take).ToList();
            do
            {
                action(res);
                skip += take;
                res = items.Skip(skip).Take(take).ToList();
            } while (res.Count > 0);
        }
    }
}
