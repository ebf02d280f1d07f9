/*
 * Republishes a batch of customers, already turned into export records, to a configured RabbitMQ
 * endpoint, but only while the cached team settings are enabled. Each customer is enriched with a
 * tenant id when the exported-document repository holds a single-user record for it. All customers
 * in the incoming message travel together in one ExportCustomerDeliveredMessage, and one log entry
 * then lists them.
 */
using Bsa.Msa.Common.Helpers;
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.Common.Services.MessageHandling.Entities.Ver001;
using Bsa.Msa.Common.Settings;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Export;
using Storage.Server.Contracts.Messages;
using Storage.Server.Dal.Files;
using Storage.Server.Services.Settings;
using System.Linq;
using System;
using Storage.Server.Contracts.Models;

namespace Storage.Server.Processing.Handlers.Exports
{
    /// <summary>
    /// Обработчик сообщения <see cref="ExportCustomerOtherSystemMessage"/>.<br/>
    /// Экспортирует клиентов в другую систему.
    /// </summary>
    public sealed class ExportCustomerOtherSystemMessageHandler : IMessageHandler<ExportCustomerOtherSystemMessage>
    {
        private readonly ISettings _settings;
        private readonly ISingleRmqBus _singleRmqBus;
        private readonly ICommonSettingsService _commonSettingsService;
        private readonly IExportedDocumentRepository _exportedDocumentRepository;
        /// <summary>
        /// Read once in the constructor from the "publicationEndpoint" settings attribute;
        /// "Converted.Customer.OtherSystem" is used when the attribute is absent.
        /// </summary>
        private readonly string _publicationEndpoint;
        private readonly ILogger _logger;

        /// <summary>
        /// Конструктор.
        /// </summary>
        public ExportCustomerOtherSystemMessageHandler(
            ISingleRmqBus singleRmqBus,
            ICommonSettingsService commonSettingsService,
            ILoggerFactory loggerFactory,
            IExportedDocumentRepository exportedDocumentRepository,
            ISettings settings)
        {
            _singleRmqBus = singleRmqBus;
            _commonSettingsService = commonSettingsService;
            _exportedDocumentRepository = exportedDocumentRepository;
            _logger = loggerFactory.CreateLogger<ExportCustomerOtherSystemMessageHandler>();
            _settings = settings;
            _publicationEndpoint = _settings.GetAttStrValue("publicationEndpoint", "Converted.Customer.OtherSystem");
        }

        /// <inheritdoc />
        public void Handle(ExportCustomerOtherSystemMessage message)
        {
            ArgumentNullException.ThrowIfNull(message);
            // A missing settings object, missing TeamSettings or IsEnabled other than true all end
            // the call without sending anything.
            if (_commonSettingsService.GetCacheSettings()?.TeamSettings?.IsEnabled != true)
            {
                return;
            }
            var customers = message?.Customers;
            // An empty customer list produces no message at all, rather than an empty one.
            if (!customers.FastAny())
            {
                return;
            }

            // Send targets the named endpoint directly, so only consumers bound to that endpoint
            // receive the converted customers.
            _singleRmqBus.Send(
                _publicationEndpoint,
                new ExportCustomerDeliveredMessage
                {
                    Items = customers.Select(customer =>
                        {
                            // One repository lookup per customer; when it returns null the export
                            // record carries no Cs2019 block.
                            var dictUser = _exportedDocumentRepository.GetSingleUsers(customer.Id);
                            return new ExportCustomer
                            {
                                Id = customer.Id,
                                Company = customer.Company,
                                ParentId = customer.ParentId,
                                Status = customer.Status,
                                Title = customer.Title,
                                Cs2019 = dictUser != null
                                    ? new ExportCustomerCs2019
                                    {
                                        TenantId = dictUser.TenantId
                                    }
                                    : null,
                            };
                        })
                        .ToList()
                });
            // The check avoids building the joined text when Information logging is off; the lines
            // are joined with "\n" into a single entry.
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("{Text}",
                    string.Join("\n", customers.Select(customer =>
                        $"Export Customer {customer.Id} {customer.Company} to commands")));
            }
        }
    }
}
