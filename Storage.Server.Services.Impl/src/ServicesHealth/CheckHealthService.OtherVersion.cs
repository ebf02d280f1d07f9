/*
 * Checks the health of the services around a customer and user and gathers them into one list.
 * GetHealths starts four tasks on the default scheduler: the document server, the customer's email
 * servers, the module URLs the user may reach, and LDAP. It blocks until all four end. Each task
 * adds ServiceHealth items to a shared ConcurrentBag, so the order of the returned list is not
 * fixed. Email servers take an API-integration check when their JSON settings call for one, and an
 * SMTP connect otherwise. Most network failures are logged and shown as an unhealthy or missing
 * entry, not thrown.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Service.Registry;
using Storage.Server.Common;
using Storage.Server.Common.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Emails;
using Storage.Server.Services.LDap;
using Storage.Server.Services.ServicesHealth;
using Storage.Server.Services.ServicesHealth.Entities;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Settings.Entities.CustomerSetting;

namespace Storage.Server.Services.Impl.ServicesHealth;

public sealed class CheckHealthService : ICheckHealthService
{
    private readonly IMessageSettingsService _messageSettingsService;
    private readonly IEmailService _emailService;
    private readonly ICsCryptoStorageService _cryptoStorageService;
    private readonly ILogger _logger;
    private readonly IModuleAccessService _moduleAccessService;
    private readonly ICustomerSettingsService _customerSettingsService;
    private readonly ILdapProviderAuthService _ldapProvider;
    private readonly IEmailServerIntegrationService _emailServerIntegrationService;
    /// <summary>
    /// Each read builds a new HttpClient with its own handler, so callers wrap it in using to
    /// dispose it after one request.
    /// </summary>
    private static HttpClient Client => new HttpClient(new HttpClientHandler());

    public CheckHealthService(
        IMessageSettingsService messageSettingsService,
        IEmailService emailService,
        ICsCryptoStorageService cryptoStorageService,
        ILoggerFactory loggerFactory,
        IModuleAccessService moduleAccessService,
        ICustomerSettingsService customerSettingsService,
        ILdapProviderAuthService ldapProvider,
        IEmailServerIntegrationService emailServerIntegrationService)
    {
        _messageSettingsService = messageSettingsService;
        _emailService = emailService;
        _cryptoStorageService = cryptoStorageService;
        _moduleAccessService = moduleAccessService;
        _customerSettingsService = customerSettingsService;
        _ldapProvider = ldapProvider;
        _emailServerIntegrationService = emailServerIntegrationService;
        _logger = loggerFactory.CreateLogger<CheckHealthService>();
    }

    public List<ServiceHealth> GetHealths(User user, int customerId)
    {
        // A concurrent bag lets the four tasks add results at the same time without a lock.
        var result = new ConcurrentBag<ServiceHealth>();
        // An exception thrown outside the try blocks, for example by GetServers or Get, makes
        // WaitAll throw an AggregateException once all tasks end, and no list is returned.
        Task.WaitAll(new List<Task>
        {
            Task.Factory.StartNew(() =>
            {
                var docServerUrl = _messageSettingsService.GetDefault(MessageKeys.DocumentServerUrl, string.Empty);
                var item = new ServiceHealth
                {
                    Type = ServiceType.DocumentServer
                };
                // The item is added before any check, so the document server is always listed. Its
                // Health keeps its default when the URL is blank or the request fails.
                result.Add(item);
                if (!string.IsNullOrWhiteSpace(docServerUrl))
                {
                    try
                    {
                        var hService = AsyncUtil.RunSync(async () =>
                        {
                            using var client = Client;
                            return await client.GetStringAsync(docServerUrl + "/healthcheck").ConfigureAwait(false);
                        });
                        // Only a body equal to "true", ignoring case, counts as healthy.
                        item.Health = hService.Equals("true", StringComparison.OrdinalIgnoreCase);
                    }
                    catch (Exception exception)
                    {
                        _logger.LogError(exception, "Check document server  health error, {EMessage}",
                            exception.Message);
                    }
                }
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default),
            Task.Factory.StartNew(() =>
            {
                var emailServers = _emailService.GetServers(customerId);
                foreach (var emailServer in emailServers)
                {
                    // Each check catches its own errors, so one bad server does not stop the
                    // others.
                    result.Add(CheckEmailServerHealth(emailServer, user));
                }
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default),

            Task.Factory.StartNew(() =>
            {
                var accesses = _moduleAccessService.GetUserAccess(user.Id);
                // Distinct keeps a module that the user gets twice from being checked and listed
                // twice.
                foreach (var access in accesses.Distinct().ToList())
                {
                    // Modules map to settings keys: Partners uses DrawUrl as Draw and
                    // NotificationSenders uses ContactsUrl as Contact. A module not listed here
                    // gives null and is skipped.
                    ServiceHealth res = access switch
                    {
                        Contracts.Chat.V2.Contacts.Modules.SiteMaps => CheckModuleHealth(
                            MessageKeys.SiteUrl, ServiceType.SiteMaps),
                        Contracts.Chat.V2.Contacts.Modules.Mail => CheckModuleHealth(
                            MessageKeys.MailUrl, ServiceType.Mail),
                        Contracts.Chat.V2.Contacts.Modules.Calendar => CheckModuleHealth(
                            MessageKeys.CalendarUrl, ServiceType.Calendar),
                        Contracts.Chat.V2.Contacts.Modules.NotificationSenders => CheckModuleHealth(
                            MessageKeys.ContactsUrl, ServiceType.Contact),
                        Contracts.Chat.V2.Contacts.Modules.Partners => CheckModuleHealth(
                            MessageKeys.DrawUrl, ServiceType.Draw),
                        Contracts.Chat.V2.Contacts.Modules.Projects => CheckModuleHealth(
                            MessageKeys.ProjectsUrl, ServiceType.Project),
                        Contracts.Chat.V2.Contacts.Modules.Pages => CheckModuleHealth(
                            MessageKeys.PagesUrl, ServiceType.Pages),
                        Contracts.Chat.V2.Contacts.Modules.Forms => CheckModuleHealth(
                            MessageKeys.FormsUrl, ServiceType.Forms),
                        _ => null
                    };

                    // CheckModuleHealth also returns null when the module URL is not set, so
                    // unconfigured modules are left out.
                    if (res is not null)
                    {
                        result.Add(res);
                    }
                }
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default),
            Task.Factory.StartNew(() =>
            {
                var customerSetting = _customerSettingsService.Get(customerId);
                // LDAP is listed only when enabled and the test passes; a failed test is only
                // logged and adds no entry.
                if (customerSetting.Ldap.Enabled)
                {
                    try
                    {
                        _ldapProvider.Test(customerSetting.Ldap);
                        result.Add(new ServiceHealth
                        {
                            Name = customerSetting.Ldap.Server,
                            Health = true,
                            Type = ServiceType.Ldap
                        });
                    }
                    catch (Exception exception)
                    {
                        _logger.LogError(exception, "Check Ldap {LdapServer} health error, {EMessage}",
                            customerSetting.Ldap.Server, exception.Message);
                    }
                }
            }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default)
        }.ToArray());
        return result.ToList();
    }

    private ServiceHealth CheckEmailServerHealth(EmailServer emailServer, User user)
    {
        // A server whose JSON asks for an API integration is checked through that integration; all
        // others take the SMTP path.
        if (TryGetApiIntegration(emailServer, out var integration))
        {
            return CheckEmailServerApiHealth(emailServer, integration);
        }

        return CheckEmailServerSmtpHealth(emailServer, user);
    }

    private bool TryGetApiIntegration(EmailServer emailServer, out EmailServerIntegrationSettings integration)
    {
        integration = null;
        // A null server or blank JSON means no integration, so the SMTP check is used.
        if (string.IsNullOrWhiteSpace(emailServer?.Json))
        {
            return false;
        }

        try
        {
            integration = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(emailServer.Json);
        }
        catch (Exception exception)
        {
            // JSON that fails to parse is logged and also falls back to SMTP.
            _logger.LogError(exception, "Не удалось разобрать json интеграции почтового сервера. ServerId:{ServerId}",
                emailServer.Id);
            return false;
        }

        if (integration is null)
        {
            return false;
        }

        // The Api type always uses the API check. Imap uses it only with Api settings present and
        // no Ssh settings: Imap with both Api and Ssh set goes to SMTP.
        if (integration.Type == EmailServerIntegrationType.Api)
        {
            return true;
        }

        return integration.Type == EmailServerIntegrationType.Imap &&
               integration.Api is not null &&
               integration.Ssh is null;
    }

    private ServiceHealth CheckEmailServerApiHealth(EmailServer emailServer, EmailServerIntegrationSettings integration)
    {
        var health = true;
        try
        {
            // The integration counts as healthy unless CheckIntegration throws.
            _emailServerIntegrationService.CheckIntegration(integration);
        }
        catch (Exception exception)
        {
            health = false;
            _logger.LogError(exception,
                "Проверка API-интеграции почтового сервера завершилась ошибкой. ServerId:{ServerId};Host:{Host}",
                emailServer.Id, integration.Api?.Host);
        }

        return new ServiceHealth
        {
            Name = emailServer.Name,
            Health = health,
            Type = ServiceType.Server
        };
    }

    private ServiceHealth CheckEmailServerSmtpHealth(EmailServer emailServer, User user)
    {
        var health = true;
        try
        {
            // The connect uses a fixed address and an encrypted fixed password, not the user's own
            // mailbox. The second argument is the timeout passed to CheckConnectSmtp.
            _emailService.CheckConnectSmtp(new UserEmail
            {
                UserId = user.Id,
                EmailServer = emailServer,
                Email = "fake@mail.example",
                Password = _cryptoStorageService.Encrypt("123456")
            }, 3000);
        }
        catch (MailKit.Security.AuthenticationException)
        {
        }
        catch (TimeoutException)
        {
            // An authentication failure in the empty catch above keeps health true, because the
            // server answered. A timeout marks it unhealthy without logging.
            health = false;
        }
        catch (Exception exception)
        {
            // Any other error marks the server unhealthy and is logged with its SMTP host.
            health = false;
            _logger.LogError(exception, "Check email server {EmailServerSmtpServer} error, {EMessage}",
                emailServer.SmtpServer, exception.Message);
        }

        return new ServiceHealth
        {
            Name = emailServer.Name,
            Health = health,
            Type = ServiceType.Server
        };
    }

    private ServiceHealth CheckModuleHealth(string urlKey, ServiceType type)
    {
        var url = _messageSettingsService.GetDefault(urlKey, string.Empty);
        // No configured URL means the module is not reported at all.
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        var item = new ServiceHealth
        {
            Type = type
        };
        try
        {
            var response = AsyncUtil.RunSync(async () =>
            {
                using var client = Client;
                return await client.GetAsync(url).ConfigureAwait(false);
            });
            // Any success status code counts as healthy. On an exception Health keeps its default
            // and the item is still returned.
            item.Health = response.IsSuccessStatusCode;
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Check module {ServiceType} server  health error, {EMessage}",
                type, exception.Message);
        }

        return item;
    }
}
