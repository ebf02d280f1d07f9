/*
 * Serves the mail server API for customers (filials). It reads a customer's servers with
 * integration secrets masked according to the caller's permissions, and saves server records that
 * carry a single SSH or API integration. It also checks an integration before saving, deletes
 * servers, sends one message per customer through that customer's default mailbox, lists the
 * domains a user can pick, and returns password rules. Integration settings are stored as a JSON
 * string in EmailServer.Json: reads turn it into Integration, and saves build it from Integration.
 * Json is cleared before a server is returned. Secrets go out as empty strings plus Has* flags,
 * and on save a blank secret keeps the stored one.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using MimeKit;
using Newtonsoft.Json;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Emails.EmailServers;
using Storage.Server.Contracts.Entities;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Controllers.Common;
using Storage.Server.Controllers.Filters;
using Storage.Server.Controllers.Models.Email;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using DevGroup.iCalendar;
using Storage.Server.Contracts.Emails;

namespace Storage.Server.Controllers.Controllers.Emails
{
    /// <summary>
    /// Every action needs an authenticated user. Each one also lists the permissions it needs
    /// through RequiresPermission, where RequireAll = false means any one of them is enough.
    /// </summary>
    [Route("api/v1/[controller]"), Authorize]
    public class EmailServerController : BaseController
    {
        private readonly IEmailServerRepository _emailServerRepository;
        private readonly ICustomersService _customersService;
        private readonly IUserService _userService;
        private readonly ICustomerSettingsService _customerSettingsService;
        private readonly ILogger _logger;
        private readonly IEmailDomainsService _emailDomainsService;
        private readonly IEmailServerIntegrationService _emailServerIntegrationService;
        private readonly IMailServerPasswordRulesService _mailServerPasswordRulesService;
        private readonly IEmailMessageOutboxService _emailMessageOutboxService;
        private readonly IUserEmailService _userEmailService;
        private readonly IUserPermissionService _userPermissionService;
        private readonly ICustomerScopeAccessService _customerScopeAccessService;
        private readonly IMimeMessageBuilder _mimeMessageBuilder;

        public EmailServerController(
            IEmailServerRepository emailServerRepository, ICustomersService customersService, IUserService userService,
            ICustomerSettingsService customerSettingsService, ILoggerFactory loggerFactory, IEmailDomainsService emailDomainsService, IEmailServerIntegrationService emailServerIntegrationService,
            IMailServerPasswordRulesService mailServerPasswordRulesService, IEmailMessageOutboxService emailMessageOutboxService,
            IUserEmailService userEmailService,
            IUserPermissionService userPermissionService,
            ICustomerScopeAccessService customerScopeAccessService,
            IMimeMessageBuilder mimeMessageBuilder)
        {
            _emailServerRepository = emailServerRepository;
            _customersService = customersService;
            _userService = userService;
            _customerSettingsService = customerSettingsService;
            // The logger gets this controller as its category, and the log calls in Send and
            // GetIntegrationDomains use it.
            _logger = loggerFactory.CreateLogger<EmailServerController>();
            _emailDomainsService = emailDomainsService;
            _emailServerIntegrationService = emailServerIntegrationService;
            _mailServerPasswordRulesService = mailServerPasswordRulesService;
            _emailMessageOutboxService = emailMessageOutboxService;
            _userEmailService = userEmailService;
            _userPermissionService = userPermissionService;
            _customerScopeAccessService = customerScopeAccessService;
            _mimeMessageBuilder = mimeMessageBuilder;
        }

        #region Управление серверами

        /// <summary>
        /// Просмотр инфо по почтовому серверу
        /// </summary>
        [HttpGet, Route(""), RequiresPermission(new[] { "profile.mail.management", "filials.mail_servers.management" }, RequireAll = false)]
        public IActionResult Get([FromQuery] int? customerId = null, bool onlyIntegrated = true)
        {
            // The user is reloaded from the user service so the permission and scope checks use
            // stored data. When the lookup returns null, the identity from the request is used
            // instead.
            var currentUser = _userService.Get(CurrentUser.Id) ?? CurrentUser;
            // Without a customerId in the query, the caller's own customer is the target. This is
            // also what decides which of the two views below applies.
            var targetCustomerId = customerId ?? currentUser.CustomerId;
            var hasCustomerAccess = _customerScopeAccessService.HasAccess(currentUser, targetCustomerId);
            var hasSuperAdminAccess = currentUser.IsSuperAdmin();
            var hasCustomerScopedRequest = customerId.HasValue;
            var hasProfilePermission = _userPermissionService.HasPermission(currentUser, "profile.mail.management");
            // The management view needs three things: the filial permission, an explicit
            // customerId, and either scope access to that customer or super-admin rights. For
            // example, a caller with only the filial permission who omits customerId gets neither
            // view and is refused.
            var canReadFilialManagementConfiguration = _userPermissionService.HasPermission(currentUser, "filials.mail_servers.management")
                                                       && hasCustomerScopedRequest
                                                       && (hasCustomerAccess || hasSuperAdminAccess);
            // The personal view needs the profile permission and must concern the caller's own
            // customer, either by leaving out customerId or by passing the caller's own id.
            var canReadPersonalConfiguration = hasProfilePermission
                                               && (!customerId.HasValue || currentUser.CustomerId == customerId.Value);

            // When neither view applies, the request fails with PermissionDeny rather than
            // returning an empty list.
            if (!canReadFilialManagementConfiguration && !canReadPersonalConfiguration)
                throw new ApiException(ApiStatusCode.PermissionDeny, ApiError.NoRights, "NoRights");

            var servers = _customersService.GetServer(targetCustomerId);
            // By default only servers with stored integration JSON are returned. Passing
            // onlyIntegrated=false also includes servers configured by connection fields alone.
            if(onlyIntegrated)
                servers = servers.Where(x => !string.IsNullOrEmpty(x.Json)).ToList();
            // Management callers get the parsed Integration with its secrets masked. Everyone else
            // loses host, port and connection-type data on integrated servers. Either way Json is
            // cleared.
            PrepareEmailServersForResponse(servers, canReadFilialManagementConfiguration);
            // The list is sorted by Id after the filtering and masking above, so the response
            // order does not depend on the repository.
            servers = servers.OrderBy(x => x.Id).ToList();
            return Ok(servers);
        }

        /// <summary>
        /// Changes the server objects in place; nothing is copied, and the same list is then sorted
        /// and returned.
        /// </summary>
        private static void PrepareEmailServersForResponse(List<EmailServer> servers, bool canReadManagementData)
        {
            foreach (var server in servers)
            {
                PrepareEmailServerForResponse(server, canReadManagementData);
            }
        }

        /// <summary>
        /// Null entries are skipped. Servers with no JSON keep their connection fields, because
        /// only integrated servers are expanded or masked.
        /// </summary>
        private static void PrepareEmailServerForResponse(EmailServer server, bool canReadManagementData)
        {
            if (server == null)
                return;

            if (!string.IsNullOrEmpty(server.Json))
            {
                if (canReadManagementData)
                    PrepareIntegrationForManagementResponse(server);
                else
                    HideTechnicalConnectionSettings(server);
            }

            // The raw JSON holds the SSH key and passwords in plain form, so it is removed after
            // whichever branch ran.
            server.Json = null;
        }

        /// <summary>
        /// The SSH settings are handled first and end the method when present. Otherwise the API
        /// settings are masked. When neither part exists, Integration is set to null, so the
        /// response shows no integration at all.
        /// </summary>
        private static void PrepareIntegrationForManagementResponse(EmailServer server)
        {
            server.Integration = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(server.Json);
            var integration = server.Integration;
            if (integration?.Ssh != null)
            {
                var ssh = integration.Ssh;
                // Whitespace-only values count as absent. The Has* flags let a client show that a
                // secret is stored without ever receiving it.
                ssh.HasKey = !string.IsNullOrWhiteSpace(ssh.PrivateKeyBase64);
                ssh.PrivateKeyBase64 = string.Empty;
                ssh.HasPassword = !string.IsNullOrWhiteSpace(ssh.Password);
                ssh.Password = string.Empty;

                return;
            }

            if (integration?.Api != null)
            {
                integration.Api.HasPassword = !string.IsNullOrWhiteSpace(integration.Api.Password);
                integration.Api.Password = string.Empty;
                // Runs after the password is blanked. FillUrlAuth20 reads the client secret from
                // the auth settings, not the API password.
                FillUrlAuth20(integration.Api);
                return;
            }

            server.Integration = null;
        }

        /// <summary>
        /// Builds the authorization URL only when OAuth settings exist and hold no URL yet. A
        /// non-blank stored URL is left as it is.
        /// </summary>
        private static void FillUrlAuth20(ApiEmailServerIntegrationSettings api)
        {
            var auth = api.ApiAuth20Settings;
            if (auth == null || !string.IsNullOrWhiteSpace(auth.UrlAuth20))
                return;

            // The URL is made from the API host plus the stored client id and secret by
            // ApiAuth20UrlBuilder.
            auth.UrlAuth20 = ApiAuth20UrlBuilder.Build(api.Host, auth.ClientId, auth.Secret);
        }

        /// <summary>
        /// The server name and record stay visible to personal-profile callers, but all POP, IMAP
        /// and SMTP hosts, ports and connection types are zeroed or blanked.
        /// </summary>
        private static void HideTechnicalConnectionSettings(EmailServer server)
        {
            server.PopPort = 0;
            server.PopServer = string.Empty;
            server.ImapPort = 0;
            server.ImapServer = string.Empty;
            server.SmtpPort = 0;
            server.SmtpServer = string.Empty;
            server.PopConnectionType = 0;
            server.SmtpConnectionType = 0;
            server.ImapConnectionType = 0;
        }

        /// <summary>
        /// Сохранение настроек инстранции
        /// </summary>
        [HttpPost, Route("Save"), RequiresPermission("filials.mail_servers.management")]
        public IActionResult Save([FromBody] EmailServer item)
        {
            // A missing or unparseable body reaches here as null and is refused before any
            // repository access.
            if(item == null)
                throw new ApiException(ApiStatusCode.BadRequest, ApiError.FieldNull, "Request can not be null");

            // When both SSH and API settings arrive, Type picks the one to keep and the other is
            // dropped. Any other Type is rejected. When only one part is present, nothing is
            // dropped, whatever Type says.
            if (item.Integration?.Ssh != null)
            {
                if (item.Integration?.Api != null)
                {
                    if(item.Integration.Type == EmailServerIntegrationType.Api)
                    {
                        item.Integration.Ssh = null;
                    }
                    else if(item.Integration.Type == EmailServerIntegrationType.Ssh)
                    {
                        item.Integration.Api = null;
                    }
                    else
                        throw new ApiException(ApiStatusCode.BadRequest, ApiError.SetupOnlySingleEmailIntegration, "SetupOnlySingleEmailIntegration");
                }
            }

            // The caller must have scope over the customer named in the body.
            EnsureMailServersManagementAccess(item.CustomerId);

            // For an update, the caller must also have scope over the customer of the stored
            // record, so a record cannot be taken over from a customer outside that scope by
            // sending a different CustomerId.
            if (item.Id > 0)
            {
                var storedServer = _emailServerRepository.Get(item.Id);
                if (storedServer != null)
                    EnsureMailServersManagementAccess(storedServer.CustomerId);
            }

            // Проверяем существует ли клиент или вышестайщий клиент
            var customerInfo = _customersService.GetById(item.CustomerId);
            // The target customer must exist before its servers are searched for duplicates or
            // anything is saved.
            if (customerInfo == null)
                throw new ApiException(ApiStatusCode.BadRequest, ApiError.CustomerIsNotExists, "CustomerIsNotExists");

            var integrationSettings = item.Integration;
            // Only servers of the same customer are compared, and the record being updated is
            // skipped by Id. A server with the same integration type and host causes a rejection.
            // For example, an API host of "Host.A/" matches "host.a".
            foreach (var existsService in _emailServerRepository.GetServer(item.CustomerId))
            {
                if (existsService.Id != item.Id && IsSameIntegration(existsService, integrationSettings))
                    throw new ApiException(ApiStatusCode.BadRequest, ApiError.ExternalEmailServerWithSameDomainsAlreadyExists, $"Ошибка сохранения сервера Id:{existsService.Id};Domains:{existsService.Domains}");
            }

            if (integrationSettings != null)
            {
                // A blank SSH key on an update means "keep the stored key", so it is copied from
                // the saved JSON. This happens before the Base64 check, so the preserved key is
                // validated too.
                if (item.Id > 0 && integrationSettings.Ssh != null && string.IsNullOrWhiteSpace(integrationSettings.Ssh.PrivateKeyBase64))
                {
                    var existingServer = _emailServerRepository.Get(item.Id);
                    var preservedIntegration = string.IsNullOrEmpty(existingServer.Json)
                        ? null
                        : JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(existingServer.Json);
                    integrationSettings.Ssh.PrivateKeyBase64 = preservedIntegration?.Ssh?.PrivateKeyBase64;
                }

                if (integrationSettings.Ssh != null &&
                    !string.IsNullOrWhiteSpace(integrationSettings.Ssh.PrivateKeyBase64))
                {
                    // Any non-blank key, sent or preserved, must decode as Base64. Otherwise the
                    // save fails with FieldError before anything is written.
                    if (!IsValidBase64(integrationSettings.Ssh.PrivateKeyBase64))
                        throw new ApiException(ApiStatusCode.BadRequest, ApiError.FieldError, "Invalid Base64 format for PrivateKeyBase64");
                }

                // A blank API password on an update is replaced by the stored one in the same way
                // as the SSH key, so clients can resend settings without the secret.
                if (item.Id > 0 && integrationSettings.Api != null && string.IsNullOrWhiteSpace(integrationSettings.Api.Password))
                {
                    var existingServer = _emailServerRepository.Get(item.Id);
                    var preservedIntegration = string.IsNullOrEmpty(existingServer.Json)
                        ? null
                        : JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(existingServer.Json);
                    integrationSettings.Api.Password = preservedIntegration?.Api?.Password;
                }

                if (integrationSettings.Api?.ApiAuth20Settings != null)
                {
                    // On an update, ApplicationId always comes from the stored record and any
                    // value in the request is overwritten. On a new record, the request's value is
                    // passed through.
                    if (item.Id > 0)
                    {
                        var existingServer = _emailServerRepository.Get(item.Id);
                        var existingIntegration = string.IsNullOrEmpty(existingServer.Json)
                            ? null
                            : JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(existingServer.Json);
                        integrationSettings.Api.ApiAuth20Settings.ApplicationId = existingIntegration?.Api?.ApiAuth20Settings?.ApplicationId;
                    }

                    var authRequest = new SaveAuthClientRequest
                    {
                        Host = integrationSettings.Api.Host,
                        ValidRedirectUris = integrationSettings.Api.ApiAuth20Settings.ValidRedirectUris,
                        ClientId = integrationSettings.Api.ApiAuth20Settings.ClientId,
                        Secret = integrationSettings.Api.ApiAuth20Settings.Secret,
                        CustomerId = item.CustomerId,
                        ApplicationId = integrationSettings.Api.ApiAuth20Settings.ApplicationId
                    };
                    // The integration service registers or updates the OAuth client. Its returned
                    // settings replace the request's settings, so what gets serialized below is
                    // the service's version.
                    integrationSettings.Api.ApiAuth20Settings = _emailServerIntegrationService.SaveApiAuth20Settings(authRequest);
                }

                // Serialized only after all the secret merging, so the stored JSON contains the
                // preserved secrets. When the request has no integration, Json keeps whatever
                // value the request body bound to it.
                item.Json = JsonConvert.SerializeObject(integrationSettings);
            }

            // The repository result, not the request object, is what gets masked and returned.
            var result = _emailServerRepository.Save(item);
            // Cleared so the stored secrets in the serialized settings are not echoed back.
            result.Json = null;

            var resultIntegration = result.Integration;
            // The secrets in the returned integration are blanked. The Has* flags are copied from
            // the request-side settings, and only when the request had that part.
            if (resultIntegration?.Ssh != null)
            {
                if (integrationSettings?.Ssh != null)
                {
                    resultIntegration.Ssh.HasKey = integrationSettings.Ssh.HasKey;
                    resultIntegration.Ssh.PrivateKeyBase64 = string.Empty;
                }
            }

            if (resultIntegration?.Api != null)
            {
                if (integrationSettings?.Api != null)
                {
                    resultIntegration.Api.Password = string.Empty;
                    resultIntegration.Api.HasPassword = integrationSettings.Api.HasPassword;
                }
            }

            return Ok(result);
        }

        /// <summary>
        /// Returns false when the stored server has no JSON, the request has no integration, or the
        /// stored JSON fails to parse. So broken stored data never blocks a save.
        /// </summary>
        private static bool IsSameIntegration(EmailServer existsService, EmailServerIntegrationSettings integrationSettings)
        {
            if (string.IsNullOrWhiteSpace(existsService.Json) || integrationSettings == null)
                return false;

            EmailServerIntegrationSettings existingIntegration;
            try
            {
                existingIntegration = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(existsService.Json);
            }
            catch (JsonException)
            {
                return false;
            }

            // Different integration types never clash, even when they point at the same host.
            if (existingIntegration?.Type != integrationSettings.Type)
                return false;

            var existingHost = GetIntegrationHost(existingIntegration);
            var integrationHost = GetIntegrationHost(integrationSettings);
            // A blank stored host never counts as a duplicate. Hosts are compared without regard
            // to case after GetIntegrationHost normalizes them.
            return !string.IsNullOrWhiteSpace(existingHost)
                   && string.Equals(existingHost, integrationHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The host comes from Ssh.Server or Api.Host according to Type; any other Type gives null.
        /// Surrounding spaces and trailing slashes are removed, so "host.a/ " becomes "host.a".
        /// </summary>
        private static string GetIntegrationHost(EmailServerIntegrationSettings integrationSettings)
        {
            string host;
            switch (integrationSettings?.Type)
            {
                case EmailServerIntegrationType.Ssh:
                    host = integrationSettings.Ssh?.Server;
                    break;
                case EmailServerIntegrationType.Api:
                    host = integrationSettings.Api?.Host;
                    break;
                default:
                    host = null;
                    break;
            }

            return host?.Trim().TrimEnd('/');
        }

        /// <summary>
        /// Blank input is invalid. Any other input is tried with Convert.FromBase64String, and a
        /// FormatException means it is not valid Base64.
        /// </summary>
        private static bool IsValidBase64(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return false;

            try
            {
                _ = Convert.FromBase64String(input);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }


        /// <summary>
        /// Проверка интеграции до сохранения. Сама выкидывает axception если ошибка, если нет, то ответ OK.
        /// </summary>
        [HttpPost, Route("CheckIntegration"), RequiresPermission("filials.mail_servers.management")]
        public IActionResult CheckIntegration([FromBody] EmailServerIntegrationSettings item)
        {
            // The service reports a failed check by throwing, and the exception propagates as the
            // response. A normal return means the check passed, and nothing is stored.
            _emailServerIntegrationService.CheckIntegration(item);
            return Ok();
        }

        [HttpDelete, Route(""), RequiresPermission("filials.mail_servers.management")]
        public IActionResult DeleteServer([FromQuery] long id)
        {
            // An unknown id gives a plain 400 with a message rather than an ApiException. Scope is
            // checked against the stored server's customer before deleting.
            var server = _emailServerRepository.Get(id);
            if (server == null)
                return BadRequest($"Server {id} not founded");

            EnsureMailServersManagementAccess(server.CustomerId);
            _emailServerRepository.Delete(id);
            return Ok();
        }

        /// <summary>
        /// отправка сообщения
        /// </summary>
        [HttpPost, Route("Send"), RequiresPermission("users.send_message")]
        public IActionResult Send([FromBody] CustomerSendEmailMesssage message)
        {
            // Validation stops at the first problem, in this order: body, recipients, sender
            // scope, emails, mailbox setup.
            if (message == null)
                return BadRequest("Request can not be null");

            if (message.UserIds == null || !message.UserIds.FastAny())
                return BadRequest("message.UserIds can not be empty");

            // Both lists start empty. NotSendedFor fills only when enqueueing fails.
            var result = new CustomerSendEmailResponse
            {
                NotConfiguredCustomers = new List<CatalogValue>(0),
                NotSendedFor = new List<CatalogValue>(0)
            };

            var notConfiguredCustomers = new List<Customer>();
            // Maps a customer id to the default mailbox that customer's messages are sent from.
            var emails = new Dictionary<int, UserEmail>();

            // Пользователи на отправку
            var users = _userService.GetByIds(message.UserIds);
            // The caller's roles must make them an admin of every distinct customer the recipients
            // belong to. A single foreign customer refuses the whole request.
            EnsureSendMessageAccess(users.Select(x => x.CustomerId).Distinct());

            // валидация. У всех пользователей должны быть email
            if (users.Exists(x => string.IsNullOrEmpty(x.Email)))
                    throw new ApiException(ApiStatusCode.BadRequest, ApiError.NoUserEmail, $"DontHaveEmail");

            // Группируем пользователей по филиалам
            var grouped = users.Where(x => !string.IsNullOrEmpty(x.Email)).GroupBy(x => x.CustomerId).ToDictionary(x => x.Key, x => x);

            // Проверяем что бы для филиалов можно было отправить письмо
            foreach (var customerInfo in grouped)
            {
                // Настройки филиала
                var settings = _customerSettingsService.Get(customerInfo.Key);

                // Почтовый ящик по умолчанию указан
                if (settings.Smtp?.EmailId != null)
                {
                    // The mailbox id comes from the customer's SMTP settings. A setting that
                    // points at a missing mailbox is treated the same as no setting.
                    var email = _userEmailService.GetEmail(settings.Smtp.EmailId.Value);
                    if(email == null)
                    {
                        // если почтового ящика по какой-то причине нет
                        notConfiguredCustomers.Add(_customersService.GetById(customerInfo.Key));
                    }
                    else
                    {
                        emails.Add(customerInfo.Key, email);
                    }
                }
                else
                {
                    // настройки не указаны
                    notConfiguredCustomers.Add(_customersService.GetById(customerInfo.Key));
                }
            }

            // Если есть незаконфигурированные филиалы - выходим
            if (notConfiguredCustomers.FastAny())
                throw new ApiException(ApiStatusCode.BadRequest, ApiError.NoRelatedUsers, "NotConfiguredCustomersEmail");

            // Отправляем письма группируя по филиалам
            foreach (var currentCustomer in grouped)
            {
                // Почтовый ящик для отправки
                var currentEmail = emails[currentCustomer.Key];

                // Создаем письмо
                var mimeMessage = _mimeMessageBuilder.Create(
                    message.Subject,
                    message.Body,
                    null,
                    new MailboxAddress(string.Empty, currentEmail.Email),
                    currentCustomer.Value.Select(y => new MailboxAddress(string.Empty, y.Email)).ToList(),
                    null);

                // One message goes out per customer, sent from its default mailbox and addressed
                // to all of its users together. A failure to enqueue it is logged, its users are
                // recorded, and the loop moves on to the other customers.
                try
                {
                    _emailMessageOutboxService.EnqueueSmtpSend(mimeMessage, new EnqueueSmtpSendRequest
                    {
                        EmailId = emails[currentCustomer.Key].Id,
                        Type = EmailMessageSendType.DirectSend
                    });
                }
                catch (Exception e)
                {
                    // The log entry lists the recipient addresses of the failed group. The next
                    // line records those users by id and full name.
                    _logger.LogError(e, "Send email message error for {Join}", string.Join(",", currentCustomer.Value.Select(x => x.Email)));
                    // ошибка при отправке письма
                    result.NotSendedFor.AddRange(currentCustomer.Value.Select(x => new CatalogValue { Id = x.Id, Name = x.Contact.FullName }));
                }
            }

            // если есть пользователи которым не отправилось письмо
            if (result.NotSendedFor.FastAny())
                throw new ApiException(ApiStatusCode.BadRequest, ApiError.NotSendEmail, "NotSendEmail");

            // Reached only when every group was queued, so both lists in the result are empty.
            return Ok(result);
        }

        /// <summary>
        /// Список доменов на выбор пользователя. Из сервера и из API
        /// </summary>
        [HttpGet, Route("domains"), RequiresPermission(new[] { "profile.mail.management", "users.mail.management", "filials.mail_servers.management", "users.create" }, RequireAll = false)]
        public IActionResult Get([FromQuery] int customerId)
        {
            // Unlike the other lookup, this action always checks scope for the customer in the
            // query.
            EnsureMailServersManagementAccess(customerId);
            // Only servers that the integration service reports as set up are offered.
            var servers = _customersService.GetServer(customerId).Where(x => _emailServerIntegrationService.HasIntegrationSetup(x)).ToList();
            var response = new DomainsResponse
            {
                Domains = new List<DomainShortInfo>(0)
            };

            foreach (var mailServer in servers)
            {
                // Duplicates are removed per server and without regard to case, so the same domain
                // may still appear once under each of two servers.
                var addedDomainsForServer = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Combines the comma-separated Domains field with the domains the integration
                // reports. For example, "one, Two" plus "two" and "three" gives one, Two and
                // three.
                foreach (var systemDomain in (mailServer.Domains ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Concat(GetIntegrationDomains(mailServer)))
                {
                    if (!string.IsNullOrWhiteSpace(systemDomain) && addedDomainsForServer.Add(systemDomain))
                    {
                        response.Domains.Add(new DomainShortInfo
                        {
                            ServerId = mailServer.Id,
                            ServerName = mailServer.Name,
                            Domain = systemDomain
                        });
                    }
                }

                // Stored domains are added only when they have JSON and every check record in it
                // succeeded. They go through the same per-server set, so a domain already listed
                // is skipped.
                foreach (var domain in _emailDomainsService.GetEmailDomains(mailServer.Id, customerId))
                {
                    if(!string.IsNullOrWhiteSpace(domain.Json))
                    {
                        var json = JsonConvert.DeserializeObject<EmailDomainJson>(domain.Json);

                        // домен должен быть настроен..
                        if (json.Records.All(x => x.IsSuccess) && addedDomainsForServer.Add(domain.Domain))
                        {
                            response.Domains.Add(new DomainShortInfo
                            {
                                ServerId = mailServer.Id,
                                ServerName = mailServer.Name,
                                Domain = domain.Domain
                            });
                        }
                    }
                }
            }

            return Ok(response);
        }

        /// <summary>
        /// Called with the fixed arguments 1000, 0 and an empty string. A null result or any
        /// exception gives an empty list, so one unreachable server does not fail the endpoint.
        /// </summary>
        private IEnumerable<string> GetIntegrationDomains(EmailServer server)
        {
            try
            {
                return _emailServerIntegrationService.GetAllDomains(1000, 0, string.Empty, server.Id, server.CustomerId)?.ToList()
                       ?? new List<string>(0);
            }
            catch (Exception exception)
            {
                // Logged as a warning only, because the server's own Domains field and stored
                // domains are still offered.
                _logger.LogWarning(exception, "Не удалось получить домены почтового сервера {ServerId}", server.Id);
                return new List<string>(0);
            }
        }

        /// <summary>
        /// Список правил для формирования пароля по умолчанию
        /// </summary>
        [HttpGet, Route("passwordrules"), RequiresPermission(new[] { "profile.mail.management", "filials.mail_servers.management" }, RequireAll = false)]
        public IActionResult GetPasswordRules([FromQuery] long? serverId)
        {
            // Несуществующий серверов нет - нужно показать ошибку
            if (serverId != null)
                _emailServerRepository.Get(serverId.Value);
            else
            if (_emailServerRepository.GetServer(0).FirstOrDefault() == null)
                throw new ApiException(ApiStatusCode.BadRequest, ApiError.NotFoundEmailServer, "NotFoundEmailServer");

            // The rules are the same for every server. The server id only takes part in the
            // existence lookup above.
            var settings = _mailServerPasswordRulesService.GetRules();

            return Ok(settings);
        }

        /// <summary>
        /// Reloads the user like the read action does, then requires scope access to the given
        /// customer. Save, Delete and the domain list use this check.
        /// </summary>
        private void EnsureMailServersManagementAccess(int customerId)
        {
            var currentUser = _userService.Get(CurrentUser.Id) ?? CurrentUser;
            if (!_customerScopeAccessService.HasAccess(currentUser, customerId))
                throw new ApiException(ApiStatusCode.PermissionDeny, ApiError.NoRights, "NoRights");
        }

        /// <summary>
        /// Uses the request's roles directly and checks admin rights per customer id. An empty id
        /// sequence passes, because Any is false for it.
        /// </summary>
        private void EnsureSendMessageAccess(IEnumerable<int> customerIds)
        {
            var hasForeignCustomerScope = customerIds.Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x));
            if (hasForeignCustomerScope)
                throw new ApiException(ApiStatusCode.PermissionDeny, ApiError.NoRights, "NoRights");
        }

        #endregion
    }
}
