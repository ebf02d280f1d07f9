/*
 * Builds a health report for one user and customer. It probes the document server, every email
 * server of the customer, each distinct module the user can access that has a mapped URL setting,
 * and LDAP when it is enabled. All probes start at once and share one token from a linked source,
 * which cancels five seconds after GetHealthsAsync begins or when the caller cancels. HTTP probes
 * take the token directly, while blocking email and LDAP probes run on the thread pool behind
 * WithTimeoutAsync, which substitutes a prebuilt unavailable result when the token fires. Results
 * are gathered with Task.WhenAll and null entries are dropped.
 */
using JetBrains.Annotations;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Common.Consts;
using Storage.Server.Common;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts.Chat.V2.Contacts;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Emails;
using Storage.Server.Services.ServicesHealth;
using Storage.Server.Services.Settings;
using Storage.Server.Services.ServicesHealth.Entities;
using MailKit.Security;
using Storage.Server.Services.LDap;


namespace Storage.Server.Services.Impl.ServicesHealth
{
    public sealed class CheckHealthService : ICheckHealthService
    {
        /// <summary>
        /// One token source is shared, so this five-second limit runs from the start of the whole
        /// batch, not separately for each probe.
        /// </summary>
        private static readonly TimeSpan CheckTimeout = TimeSpan.FromSeconds(5);
        private readonly IMessageSettingsService _messageSettingsService;
        private readonly IEmailService _emailService;
        private readonly ICsCryptoStorageService _cryptoStorageService;
        private readonly ILogger _logger;
        private readonly IModuleAccessService _moduleAccessService;
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly ILdapProviderAuthService _ldapProvider;
        private readonly IEmailServerIntegrationService _emailServerIntegrationService;
        private readonly System.Net.Http.IHttpClientFactory _httpClientFactory;

        private const string HealthClientName = "HealthClient";
        /// <summary>
        /// Bounds only the API integration probe, applied with Task.Wait independently of the
        /// shared token.
        /// </summary>
        private const int EmailServerCheckTimeoutMs = 5000;

        public CheckHealthService(
            [NotNull] IMessageSettingsService messageSettingsService,
            [NotNull] IEmailService emailService,
            [NotNull] ICsCryptoStorageService cryptoStorageService,
            [NotNull] ILoggerFactory loggerFactory,
            [NotNull] IModuleAccessService moduleAccessService,
            [NotNull] ICustomerSettingsService customerSettingsService,
            [NotNull] ILdapProviderAuthService ldapProvider,
            [NotNull] IEmailServerIntegrationService emailServerIntegrationService,
            [NotNull] System.Net.Http.IHttpClientFactory httpClientFactory)
        {
            _messageSettingsService = messageSettingsService;
            _emailService = emailService;
            _cryptoStorageService = cryptoStorageService;
            _moduleAccessService = moduleAccessService;
            _customerSettingsService = customerSettingsService;
            _ldapProvider = ldapProvider;
            _emailServerIntegrationService = emailServerIntegrationService;
            _httpClientFactory = httpClientFactory;
            _logger = loggerFactory.CreateLogger<CheckHealthService>();
        }

        /// <summary>
        /// Синхронная обертка вокруг <see cref="GetHealthsAsync"/>.
        /// </summary>
        public List<ServiceHealth> GetHealths(Contracts.Models.User user, int customerId)
        {
            // Blocks the calling thread until all probes finish or time out, passing the default
            // token that is never cancelled.
            return AsyncUtil.RunSync(() => GetHealthsAsync(user, customerId));
        }

        /// <summary>
        /// Проверяет доступность сервиса документов, почтовых серверов, модулей и LDAP асинхронно.
        /// Каждая отдельная проверка ограничена таймаутом <see cref="CheckTimeout"/>, поэтому зависание
        /// одной внешней системы не блокирует ответ. Блокирующие проверки (почтовые серверы, LDAP) выполняются
        /// в пуле потоков через <see cref="Task.Run"/>.
        /// </summary>
        /// <param name="user">Пользователь.</param>
        /// <param name="customerId">Идентификатор клиента.</param>
        /// <param name="cancellationToken">Токен отмены запроса.</param>
        public async Task<List<ServiceHealth>> GetHealthsAsync(
            Contracts.Models.User user,
            int customerId,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(user);

            // Linked so that either the caller's cancellation or the timeout cancels every probe;
            // the source is disposed only after Task.WhenAll has completed.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            timeoutCts.CancelAfter(CheckTimeout);
            var token = timeoutCts.Token;

            var checks = new List<Task<ServiceHealth>>
            {
                CheckDocumentServerAsync(token),
            };

            foreach (var emailServer in _emailService.GetServers(customerId))
            {
                var server = emailServer;
                // Built before the probe starts, so WithTimeoutAsync can return it without waiting
                // on or reading from a task that is still running.
                var unavailable = Unavailable(server.Name, ServiceType.MailService);
                checks.Add(WithTimeoutAsync(
                    Task.Run(() => CheckEmailServerHealth(server, user)), unavailable, token));
            }

            // Distinct keeps a module granted twice from being probed twice.
            foreach (var module in _moduleAccessService.GetUserAccess(user.Id).Distinct())
            {
                var info = GetModuleInfo(module);
                // Modules that GetModuleInfo does not map yield null and get no probe.
                if (info is not null)
                    checks.Add(CheckModuleHealthAsync(info.Value.urlKey, info.Value.type, token));
            }

            var ldap = _customerSettingsService.Get(customerId).Ldap;
            if (ldap.Enabled)
            {
                var unavailable = Unavailable(ldap.Server, ServiceType.LdapServer);
                checks.Add(WithTimeoutAsync(
                    Task.Run(() => CheckLdapHealth(ldap)), unavailable, token));
            }

            var results = await Task.WhenAll(checks).ConfigureAwait(false);
            // Only CheckModuleHealthAsync returns null, when its URL setting is blank, and those
            // entries are removed here.
            return results.Where(x => x != null).ToList();
        }

        /// <summary>Ожидает результат проверки не дольше таймаута; иначе возвращает результат «недоступно».</summary>
        private async Task<ServiceHealth> WithTimeoutAsync(
            Task<ServiceHealth> check,
            ServiceHealth unavailable,
            CancellationToken token)
        {
            // A delay of Timeout.Infinite completes only when the token is cancelled, and
            // Task.WhenAny returns that cancelled task without throwing, so whichever finishes
            // first decides the result.
            var timeout = Task.Delay(Timeout.Infinite, token);
            if (await Task.WhenAny(check, timeout).ConfigureAwait(false) == check)
                return await check.ConfigureAwait(false);

            // The abandoned probe keeps running on the thread pool, and its later outcome is
            // ignored.
            _logger.LogWarning("Проверка {ServiceType} {Name} не уложилась в {Timeout} и считается недоступной",
                unavailable.Type, unavailable.Name, CheckTimeout);
            return unavailable;
        }

        private static ServiceHealth Unavailable(string name, ServiceType type) => new()
        {
            Name = name,
            Health = false,
            Type = type
        };

        /// <summary>
        /// Maps a module to the settings key that holds its URL and to the ServiceType reported for
        /// it; any other module returns null and is left out of the report.
        /// </summary>
        private static (string urlKey, ServiceType type)? GetModuleInfo(Modules module)
        {
            switch (module)
            {
                case Modules.Site:
                    return (MessageKeys.SiteUrl, ServiceType.SiteServer);
                case Modules.Mail:
                    return (MessageKeys.MailUrl, ServiceType.MailModule);
                case Modules.Calendar:
                    return (MessageKeys.CalendarUrl, ServiceType.CalendarModule);
                case Modules.Contacts:
                    return (MessageKeys.ContactsUrl, ServiceType.ContactsModule);
                case Modules.Draw:
                    return (MessageKeys.DrawUrl, ServiceType.DrawModule);
                case Modules.Projects:
                    return (MessageKeys.ProjectsUrl, ServiceType.ProjectsModule);
                case Modules.Pages:
                    return (MessageKeys.PagesUrl, ServiceType.PagesModule);
                case Modules.Forms:
                    return (MessageKeys.FormsUrl, ServiceType.FormsModule);
                default:
                    return null;
            }
        }

        private async Task<ServiceHealth> CheckDocumentServerAsync(CancellationToken cancellationToken)
        {
            // Name stays unset on this result, and with no URL configured the result is still
            // returned with Health at its default instead of being dropped as modules are.
            var health = new ServiceHealth { Type = ServiceType.DocumentServer };
            var documentServerUrl = _messageSettingsService.GetDefault(MessageKeys.DocumentServerUrl);
            if (string.IsNullOrWhiteSpace(documentServerUrl))
                return health;

            try
            {
                var client = _httpClientFactory.CreateClient(HealthClientName);
                var content = await client.GetStringAsync(documentServerUrl + "/healthcheck", cancellationToken).ConfigureAwait(false);
                // Health holds only when the body equals "true" in any letter case, so "TRUE"
                // passes while "ok" or an empty body fails.
                health.Health = content.Equals("true", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception x)
            {
                // Any failure, including cancellation by the shared token, is logged and leaves
                // Health at its default.
                _logger.LogError(x, "Check document server  health error, {EMessage}", x.Message);
            }

            return health;
        }

        private ServiceHealth CheckLdapHealth(Storage.Server.Services.Settings.Entities.CustomerSetting.LdapSettingsModel ldap)
        {
            var isOk = false;
            try
            {
                // The connection counts as working unless Test throws.
                _ldapProvider.Test(ldap);
                isOk = true;
            }
            catch (Exception x)
            {
                _logger.LogError(x, "Check Ldap {LdapServer} health error, {EMessage}", ldap.Server, x.Message);
            }

            return new ServiceHealth
            {
                Name = ldap.Server,
                Health = isOk,
                Type = ServiceType.LdapServer
            };
        }

        private ServiceHealth CheckEmailServerHealth(EmailServer emailServer, Contracts.Models.User user)
        {
            // Servers whose JSON describes an API integration are probed through it; all others,
            // including those with unreadable JSON, fall back to a test SMTP connection.
            if (TryGetApiIntegration(emailServer, out var integration))
                return CheckEmailServerApiHealth(emailServer, integration);

            return CheckEmailServerSmtpHealth(emailServer, user);
        }

        private bool TryGetApiIntegration(EmailServer emailServer, out EmailServerIntegrationSettings integration)
        {
            integration = null;
            // No JSON means the server is checked over SMTP.
            if (string.IsNullOrWhiteSpace(emailServer?.Json))
                return false;

            try
            {
                integration = Newtonsoft.Json.JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(emailServer.Json);
            }
            catch (Exception x)
            {
                _logger.LogError(x, "Не удалось разобрать json интеграции почтового сервера. ServerId:{ServerId}", emailServer.Id);
                return false;
            }

            if (integration == null)
                return false;

            // The Api type selects the API probe outright. The Smtp type selects it too when API
            // settings are present and SSH settings are absent: Smtp with Api set and Ssh null
            // returns true, while also setting Ssh returns false.
            if (integration.Type == EmailServerIntegrationType.Api)
                return true;

            return integration.Type == EmailServerIntegrationType.Smtp
                   && integration.Api != null
                   && integration.Ssh == null;
        }

        private ServiceHealth CheckEmailServerApiHealth(EmailServer emailServer, EmailServerIntegrationSettings integration)
        {
            // isOk starts true and turns false only on timeout or an exception, so any check
            // finishing within 5000 ms counts as healthy.
            var isOk = true;
            try
            {
                var check = Task.Run(() => _emailServerIntegrationService.CheckIntegration(integration));
                // Task.Wait rethrows a faulted check as an AggregateException, which the catch
                // below records as unhealthy; on timeout the check is left running.
                if (!check.Wait(EmailServerCheckTimeoutMs))
                {
                    isOk = false;
                    _logger.LogError(
                        "Проверка API-интеграции почтового сервера превысила таймаут {Timeout}мс. ServerId:{ServerId};Host:{Host}",
                        EmailServerCheckTimeoutMs, emailServer.Id, integration.Api?.Host);
                }
            }
            catch (Exception x)
            {
                isOk = false;
                _logger.LogError(x, "Проверка API-интеграции почтового сервера завершилась ошибкой. ServerId:{ServerId};Host:{Host}",
                    emailServer.Id, integration.Api?.Host);
            }

            return new ServiceHealth
            {
                Name = emailServer.Name,
                Health = isOk,
                Type = ServiceType.MailService
            };
        }

        private ServiceHealth CheckEmailServerSmtpHealth(EmailServer emailServer, Contracts.Models.User user)
        {
            var isOk = true;
            try
            {
                // A throwaway account with a placeholder address and an encrypted placeholder
                // password, used only to open an SMTP connection under this user's id.
                var userEmail = new UserEmail
                {
                    UserId = user.Id,
                    EmailServer = emailServer,
                    Email = "fake@mail.example",
                    Password = _cryptoStorageService.Encrypt("123456")
                };
                _emailService.CheckConnectSmtp(userEmail, 3000);
            }
            catch (AuthenticationException)
            {
            }
            catch (TimeoutException)
            {
                // A timeout marks the server unhealthy but, unlike other exceptions, is not
                // logged.
                isOk = false;
            }
            catch (Exception x)
            {
                isOk = false;
                _logger.LogError(x, "Check email server {EmailServerSmtpServer} error, {EMessage}", emailServer.SmtpServer, x.Message);
            }

            return new ServiceHealth
            {
                Name = emailServer.Name,
                Health = isOk,
                Type = ServiceType.MailService
            };
        }

        private async Task<ServiceHealth> CheckModuleHealthAsync(
            string urlKey,
            ServiceType type,
            CancellationToken cancellationToken)
        {
            // A blank URL setting makes this return null, which GetHealthsAsync filters out, so
            // unconfigured modules are absent from the report.
            var url = _messageSettingsService.GetDefault(urlKey);
            if (string.IsNullOrWhiteSpace(url))
                return null;

            // As with the document server, Name is not set, and Type alone identifies the module.
            var health = new ServiceHealth { Type = type };
            try
            {
                var client = _httpClientFactory.CreateClient(HealthClientName);
                // ResponseHeadersRead lets the call complete once headers arrive, so the body is
                // not read; any 2xx status counts as healthy.
                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
                health.Health = response.IsSuccessStatusCode;
            }
            catch (Exception x)
            {
                // Failures, including cancellation by the shared token, are only logged and leave
                // Health at its default.
                _logger.LogError(x, "Check module {ServiceType} server  health error, {EMessage}", type, x.Message);
            }

            return health;
        }
    }
}
