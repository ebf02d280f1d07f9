/*
 * Manages per-customer mail-server records over HTTP: listing them with secrets masked according
 * to the caller's rights, saving and deleting them, checking an integration, sending mailings to
 * users, and listing a customer's mail domains and password rules. Integration settings (SSH or
 * API) are stored as serialized JSON in each server's Json field. Save merges blank secrets back
 * from the stored JSON before re-serializing, and the read paths deserialize that JSON into
 * Integration with keys and passwords blanked. Before any write or delete, the reloaded current
 * user's access to the target customer is checked.
 */
#nullable enable

using System.Linq;
using System.Text.RegularExpressions;
using Storage.Server.Common.Consts;
using Storage.Server.Controllers.Models.Email;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System;
using System.Collections.Generic;
using Storage.Server.Contracts.Models;
using Storage.Server.Controllers.Controllers.Entities;
using Storage.Server.Controllers.Filters;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Emails.EmailServers;
using Storage.Server.Contracts.Helpers;
using Storage.Server.Controllers.Common;
using Storage.Server.Services.Customers;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.PermissionRoles;
using Storage.Server.Services.Settings;
using Storage.Server.Services.Users;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using MimeKit;
using Storage.Server.Services.Settings.Entities.CustomerSetting;

namespace Storage.Server.Controllers.Controllers.Emails
{
    /// <summary>
    /// Every action needs an authenticated user, and the [controller] token gives the route prefix
    /// api/v1/EmailServer.
    /// </summary>
    [Authorize]
    [Route("api/v1/[controller]")]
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
            IEmailServerRepository emailServerRepository,
            ICustomersService customersService,
            IUserService userService,
            ICustomerSettingsService customerSettingsService,
            ILoggerFactory loggerFactory,
            IEmailDomainsService emailDomainsService,
            IEmailServerIntegrationService emailServerIntegrationService,
            IMailServerPasswordRulesService mailServerPasswordRulesService,
            IEmailMessageOutboxService emailMessageOutboxService,
            IUserEmailService userEmailService,
            IUserPermissionService userPermissionService,
            ICustomerScopeAccessService customerScopeAccessService,
            IMimeMessageBuilder mimeMessageBuilder)
        {
            _emailServerRepository = emailServerRepository;
            _customersService = customersService;
            _userService = userService;
            _customerSettingsService = customerSettingsService;
            // The logger category is this controller type; it is used only by Send to record
            // enqueue failures.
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

        [HttpGet]
        [Route("")]
        [RequiresPermission("profile.mail.management", "filials.mail_servers.management", RequireAll = false )]
        public IActionResult Get([FromQuery] int? customerId = null, bool onlyIntegrated = true)
        {
            // The user is reloaded through the user service so that permission and customer checks
            // use stored data, falling back to the request's CurrentUser when the lookup returns
            // null.
            var customerSettingsUser = _userService.Get(CurrentUser.Id) ?? CurrentUser;
            // Without an explicit customerId the caller's own customer is listed.
            var customerIdValue = customerId ?? customerSettingsUser.CustomerId;
            var hasCustomerScopeAccess = _customerScopeAccessService.HasAccess(customerSettingsUser, customerIdValue);
            var isSuperadmin = customerSettingsUser.IsSuperAdmin();
            var hasExplicitCustomerScope = customerId.HasValue;
            var canReadCustomerSettings = _userPermissionService.HasPermission(
                customerSettingsUser,
                "profile.mail.management");
            // The full management view needs an explicit customerId, even for the caller's own
            // customer, plus scope access or superadmin rights. For example, a caller holding both
            // permissions who omits customerId gets only the short view.
            var canReadManagementData = _userPermissionService.HasPermission(customerSettingsUser, "filials.mail_servers.management")
                                        && hasExplicitCustomerScope
                                        && (hasCustomerScopeAccess || isSuperadmin);
            // The short view is limited to the caller's own customer: no customerId, or one equal
            // to the caller's CustomerId. A request for customer 7 by a user of customer 5 with
            // only profile.mail.management fails both tests and gets NoRights.
            var canReadShortInfo = canReadCustomerSettings
                                   && (!customerId.HasValue || customerSettingsUser.CustomerId == customerId.Value);

            if (!canReadManagementData && !canReadShortInfo)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
            }

            var customerServers = _customersService.GetServer(customerIdValue);
            if (onlyIntegrated)
            {
                // onlyIntegrated defaults to true, so servers whose Json is null or empty are
                // dropped unless the caller passes false.
                customerServers = customerServers.Where(x => !string.IsNullOrEmpty(x.Json)).ToList();
            }

            // The server objects are changed in place before sorting, and sorting by Id gives a
            // stable order in the response.
            PrepareEmailServersForResponse(customerServers, canReadManagementData, isSuperadmin);
            customerServers = customerServers
                .OrderBy(x => x.Id)
                .ToList();
            return Ok(customerServers);
        }

        // Skips technical connection settings when the user has no mail-server management scope.
        private static void PrepareEmailServersForResponse(
            List<EmailServer> servers,
            bool canReadManagementData,
            bool isSuperadmin)
        {
            foreach (var server in servers)
            {
                PrepareEmailServerForResponse(server, canReadManagementData, isSuperadmin);
            }
        }

        /// <summary>
        /// Only servers with non-empty Json are masked or expanded. Json is then cleared on every
        /// server, so the raw serialized settings, which can carry keys and passwords, are not part
        /// of the response.
        /// </summary>
        private static void PrepareEmailServerForResponse(
            EmailServer server,
            bool canReadManagementData,
            bool isSuperadmin)
        {
            if (server is null)
            {
                return;
            }

            if (!string.IsNullOrEmpty(server.Json))
            {
                if (canReadManagementData)
                {
                    PrepareIntegrationForManagementResponse(server, isSuperadmin);
                }
                else
                {
                    HideTechnicalConnectionSettings(server);
                }
            }

            server.Json = null;
        }

        // Exposes integration details only on authorized management reads.
        private static void PrepareIntegrationForManagementResponse(EmailServer server, bool isSuperadmin)
        {
            // The caller has already checked that Json is non-empty, which the null-forgiving
            // operator relies on.
            server.Integration = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(server.Json!);
            var integration = server.Integration;
            // The SSH branch returns after masking, so Api is not examined when Ssh is present.
            if (integration?.Ssh != null)
            {
                var ssh = integration.Ssh;
                // HasKey and HasPassword tell the client that a secret exists without sending it.
                // A client that sends these fields back blank lets Save keep the stored secret.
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
                // The OAuth URL is kept only for superadmins.
                if (!isSuperadmin && integration.Api.ApiAuth20Settings != null)
                {
                    integration.Api.ApiAuth20Settings.UrlAuth20 = null;
                }

                return;
            }

            // An integration with neither Ssh nor Api filled is reported as null.
            server.Integration = null;
        }

        /// <summary>
        /// Zeroes every POP, IMAP and SMTP host, port and connection type, so short-view readers
        /// see server names and other fields but no connection details.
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
        /// Validates the request, checks access, rejects duplicates, merges blank secrets from the
        /// stored record, registers the OAuth client when one is configured, persists the record,
        /// and returns it with secrets blanked.
        /// </summary>
        [HttpPost]
        [Route("Save")]
        [RequiresPermission("filials.mail_servers.management")]
        public IActionResult Save([FromBody] EmailServer? item)
        {
            if(item is null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51012, "Request can not be null");
            }

            // When both Ssh and Api are sent, Type chooses which one to keep. Any other Type fails
            // with 55022. A request carrying only one of them is not checked here.
            if (item.Integration?.Ssh != null)
            {
                if (item.Integration?.Api != null)
                {
                    if (item.Integration.Type == EmailServerIntegrationType.Api)
                    {
                        item.Integration.Ssh = null;
                    }
                    else if (item.Integration.Type == EmailServerIntegrationType.Ssh)
                    {
                        item.Integration.Api = null;
                    }
                    else
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, 55022, "SetupOnlySingleEmailIntegration");
                    }
                }
            }

            // Access is checked for the submitted CustomerId and, on update, for the stored
            // record's customer as well. This stops an existing server of another customer from
            // being overwritten by naming a customer the caller can access.
            EnsureMailServersManagementAccess(item.CustomerId);
            if (item.Id > 0)
            {
                var storedServer = _emailServerRepository.Get(item.Id);
                if (storedServer != null)
                {
                    EnsureMailServersManagementAccess(storedServer.CustomerId);
                }
            }

            var customer = _customersService.GetById(item.CustomerId);
            if (customer == null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 51015, "CustomerIsNotExists");
            }
            var integrationSettings = item.Integration;
            // A save is rejected with 54017 when another server of the same customer has the same
            // integration type and host, or when both servers have the same non-blank Domains
            // string. && binds tighter than ||, and the Domains comparison is exact and
            // case-sensitive, so "a.com,b.com" and "b.com,a.com" do not collide.
            foreach (var existsService in _emailServerRepository.GetServer(item.CustomerId))
            {
                if(existsService.Id != item.Id)
                {
                    if(IsSameIntegration(existsService, integrationSettings) ||
                       !string.IsNullOrWhiteSpace(item.Domains)
                       && string.Equals(existsService.Domains, item.Domains))
                    {
                        throw new ApiException(ApiStatusCode.BadRequest, 54017, "Ошибка сохранения сервера");
                    }
                }
            }

            if (integrationSettings != null)
            {
                // On update, a blank private key means the stored key is kept. It is read from the
                // record's current Json, or set to null when that Json is empty.
                if (item.Id > 0
                    && integrationSettings.Ssh is not null
                    && string.IsNullOrWhiteSpace(integrationSettings.Ssh.PrivateKeyBase64))
                {
                    var oldKeyJson = _emailServerRepository.Get(item.Id).Json;
                    var serverWithOldKey = string.IsNullOrEmpty(oldKeyJson)
                        ? null
                        : JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(oldKeyJson);
                    integrationSettings.Ssh.PrivateKeyBase64 = serverWithOldKey?.Ssh?.PrivateKeyBase64;
                }

                // The Base64 check runs after the merge, so a key taken from storage is validated
                // too.
                if (integrationSettings.Ssh is not null && !string.IsNullOrWhiteSpace(integrationSettings.Ssh.PrivateKeyBase64)
                    && !IsValidBase64(integrationSettings.Ssh.PrivateKeyBase64))
                {
                    throw new ApiException(ApiStatusCode.BadRequest, 51027, "Invalid Base64 format for PrivateKeyBase64");
                }

                // The API password follows the same rule as the SSH key: a blank value on update
                // is replaced with the stored one.
                if (item.Id > 0
                    && integrationSettings.Api is not null
                    && string.IsNullOrWhiteSpace(integrationSettings.Api.Password))
                {
                    var oldApiJson = _emailServerRepository.Get(item.Id).Json;
                    var serverWithOldApiSettings = string.IsNullOrEmpty(oldApiJson)
                        ? null
                        : JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(oldApiJson);
                    integrationSettings.Api.Password = serverWithOldApiSettings?.Api?.Password;
                }
                
                if (integrationSettings.Api?.ApiAuth20Settings != null)
                {
                    // On update, ApplicationId always comes from the stored settings and overrides
                    // any value the client sent. On create, the value in the request is passed on.
                    if (item.Id > 0)
                    {
                        var exists = _emailServerRepository.Get(item.Id);
                        var existsIntegrationSettings =
                            string.IsNullOrEmpty(exists.Json)
                                ? null
                                : JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(exists.Json);
                        integrationSettings.Api.ApiAuth20Settings.ApplicationId =
                            existsIntegrationSettings?.Api?.ApiAuth20Settings?.ApplicationId;
                    }

                    var saveAuthClient = new SaveAuthClientRequest()
                    {
                        Host = integrationSettings.Api.Host,
                        ValidRedirectUris = integrationSettings.Api.ApiAuth20Settings.ValidRedirectUris,
                        ClientId = integrationSettings.Api.ApiAuth20Settings.ClientId,
                        Secret = integrationSettings.Api.ApiAuth20Settings.Secret,
                        CustomerId = item.CustomerId,
                        ApplicationId = integrationSettings.Api.ApiAuth20Settings.ApplicationId
                    };

                    // The settings returned by the integration service replace the submitted OAuth
                    // settings, so what it returns is what gets serialized into Json.
                    integrationSettings.Api.ApiAuth20Settings = _emailServerIntegrationService.SaveApiAuth20Settings(saveAuthClient);
                }

                // When Integration is null, item.Json is left as it arrived in the request body.
                item.Json = JsonConvert.SerializeObject(integrationSettings);
            }

            var result = _emailServerRepository.Save(item);
            // The response never carries the stored Json. Secrets in Integration are blanked below
            // only when the request itself had the matching Ssh or Api part.
            result.Json = null;
            var returnedIntegration = result.Integration;
            if (returnedIntegration?.Ssh != null)
            {
                if (integrationSettings?.Ssh != null)
                {
                    // HasKey is echoed from the submitted settings, not recomputed from the stored
                    // key.
                    returnedIntegration.Ssh.HasKey = integrationSettings.Ssh.HasKey;
                    returnedIntegration.Ssh.PrivateKeyBase64 = string.Empty;
                }
            }

            if (returnedIntegration?.Api != null)
            {
                if (integrationSettings?.Api != null)
                {
                    returnedIntegration.Api.Password = string.Empty;
                    returnedIntegration.Api.HasPassword = integrationSettings.Api.HasPassword;
                }
            }

            return Ok(result);
        }

        /// <summary>
        /// Treats two servers as the same integration when their types match and their hosts are
        /// equal after trimming, ignoring case. For example, a stored SSH server "
        /// mail.example.com/ " and a new one "MAIL.EXAMPLE.COM" both reduce to mail.example.com and
        /// match. Malformed stored JSON counts as no match, so it does not block the save.
        /// </summary>
        private static bool IsSameIntegration(EmailServer existsService, EmailServerIntegrationSettings integrationSettings)
        {
            if (string.IsNullOrWhiteSpace(existsService.Json) || integrationSettings == null)
            {
                return false;
            }

            EmailServerIntegrationSettings? existsIntegrationSettings;
            try
            {
                existsIntegrationSettings = JsonConvert.DeserializeObject<EmailServerIntegrationSettings>(existsService.Json);
            }
            catch (JsonException)
            {
                return false;
            }

            // A stored Json that deserializes to null has a null Type, which differs from any
            // submitted Type.
            if (existsIntegrationSettings?.Type != integrationSettings.Type)
            {
                return false;
            }

            var existsHost = GetIntegrationHost(existsIntegrationSettings);
            var newHost = GetIntegrationHost(integrationSettings);
            return !string.IsNullOrWhiteSpace(existsHost)
                   && string.Equals(existsHost, newHost, StringComparison.OrdinalIgnoreCase);
        }

        private static string? GetIntegrationHost(EmailServerIntegrationSettings? integrationSettings)
        {
            // The host is chosen by Type, not by whichever part happens to be filled. An Api-typed
            // setting with only Ssh filled therefore yields null and never matches.
            var host = integrationSettings?.Type switch
            {
                EmailServerIntegrationType.Ssh => integrationSettings.Ssh?.Server,
                EmailServerIntegrationType.Api => integrationSettings.Api?.Host,
                _ => null
            };

            return host?.Trim().TrimEnd('/');
        }
        
        /// <summary>
        /// Reports whether Convert.FromBase64String accepts the input. That call throws
        /// FormatException for bad characters or a bad length, and whitespace-only input is
        /// rejected before it.
        /// </summary>
        private static bool IsValidBase64(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return false;
    
            try
            {
                Convert.FromBase64String(input);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        [HttpPost]
        [Route("CheckIntegration")]
        [RequiresPermission("filials.mail_servers.management")]
        public IActionResult CheckIntegration([FromBody] EmailServerIntegrationSettings item)
        {
            // Success is signalled only by the service returning; any failure it raises reaches
            // the caller as an exception.
            _emailServerIntegrationService.CheckIntegration(item);
            return Ok();
        }

        [HttpDelete]
        [Route("")]
        [RequiresPermission("filials.mail_servers.management")]
        public IActionResult DeleteServer([FromQuery] long id)
        {
            // A missing server yields a plain-text 400 response, not an ApiException.
            var server = _emailServerRepository.Get(id);
            if (server == null)
            {
                return BadRequest($"Server {id} not founded");
            }

            // Access is checked against the stored record's customer, since the request carries
            // only the id.
            EnsureMailServersManagementAccess(server.CustomerId);

            _emailServerRepository.Delete(id);
            return Ok();
        }

        /// <summary>
        /// Every recipient must have an email and every customer involved must have an SMTP sender
        /// configured, or the request fails before any message is queued. After that, one message
        /// per customer is queued from that customer's sender mailbox.
        /// </summary>
        [HttpPost]
        [Route("Send")]
        [RequiresPermission("users.send_message")]
        public IActionResult Send([FromBody] CustomerSendEmailMesssage? message)
        {
            if (message == null)
            {
                return BadRequest("Request can not be null");
            }
            if (message.UserIds == null || !message.UserIds.FastAny())
            {
                return BadRequest("message.UserIds can not be empty");
            }
            var response = new CustomerSendEmailResponse
            {
                NotConfiguredCustomers = new List<Contracts.Entities.CatalogValue>(0),
                NotSendedFor = new List<Contracts.Entities.CatalogValue>(0),
            };

            var notConfiguredCustomers = new List<Contracts.Models.Customer>();
            var customerEmailIds = new Dictionary<int, UserEmail>();
            var users = _userService.GetByIds(message.UserIds);
            // The caller must be an admin of each recipient's customer under CurrentUser.Roles.
            // This runs before the email checks, so an unauthorized request fails with NoRights.
            EnsureSendMessageAccess(users.Select(x => x.CustomerId).Distinct());
            // A single recipient without an email rejects the whole request with 54003.
            if (users.Exists(x => string.IsNullOrEmpty(x.Email)))
            {
                throw new ApiException(ApiStatusCode.BadRequest, 54003, "DontHaveEmail");
            }

            var customerUsers = users
                .Where(x => !string.IsNullOrEmpty(x.Email))
                .GroupBy(x => x.CustomerId)
                .ToDictionary(x => x.Key, x => x);
            // Each customer's sender is the user email named by its SMTP settings. A missing
            // EmailId, or an id with no stored email, marks the customer as not configured.
            foreach (var (key, _) in customerUsers)
            {
                var customerSettings = _customerSettingsService.Get(key);
                if (customerSettings.Smtp?.EmailId != null)
                {
                    var userEmail = _userEmailService.GetEmail(customerSettings.Smtp.EmailId.Value);
                    if (userEmail is null)
                    {
                        notConfiguredCustomers.Add(_customersService.GetById(key));
                    }
                    else
                    {
                        customerEmailIds.Add(key, userEmail);
                    }
                }
                else
                {
                    notConfiguredCustomers.Add(_customersService.GetById(key));
                }
            }
            // All customers are checked before anything is queued, so one unconfigured customer
            // stops the whole mailing with 54001.
            if (notConfiguredCustomers.FastAny())
            {
                throw new ApiException(ApiStatusCode.BadRequest, 54001, "NotConfiguredCustomersEmail");
            }
            foreach (var (key, users1) in customerUsers)
            {
                var fromEmail = customerEmailIds[key];
                var pattern =
                    $"\\b{Regex.Escape(fromEmail.Email)}\\b";
                var recipients = users1
                    .Where( user =>
                        !Regex.IsMatch(user.Email, pattern, RegexOptions.IgnoreCase))
                    .ToList();
                var emailMessage = _mimeMessageBuilder.Create(
                    message.Subject!,
                    message.Body!,
                    null,
                    new MailboxAddress(string.Empty, fromEmail.Email),
                    recipients.Select(y => new MailboxAddress(string.Empty, y.Email)).ToList());
                // An enqueue failure is logged and that customer's recipients are collected, and
                // the loop goes on to the other customers. Messages queued earlier in the loop are
                // not withdrawn when 54002 is thrown afterwards.
                try
                {
                    _emailMessageOutboxService.EnqueueSmtpSend(emailMessage, new EnqueueSmtpSendRequest
                    {
                        EmailId = customerEmailIds[key].Id,
                        Type = EmailMessageSendType.Mailing
                    });
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Send email message error for {Join}", string.Join(",", recipients.Select(x => x.Email)));
                    response.NotSendedFor.AddRange(recipients.Select(x => new Contracts.Entities.CatalogValue()
                    {
                        Id = x.Id,
                        Name = x.Contact.FullName
                    }));
                }
            }

            if (response.NotSendedFor.FastAny())
            {
                throw new ApiException(ApiStatusCode.BadRequest, 54002, "NotSendEmail");
            }
            return Ok(response);
        }

        /// <summary>
        /// Returns the domains from two sources: the comma-separated Domains field of each server
        /// the integration service reports as set up, and the stored domains of that server whose
        /// records all succeeded. Duplicates across the two sources are not removed.
        /// </summary>
        [HttpGet]
        [Route("domains")]
        [RequiresPermission("profile.mail.management", "users.mail.management", "filials.mail_servers.management", "users.create", RequireAll = false)]
        public IActionResult Get([FromQuery] int customerId)
        {
            // Although four permissions admit the caller, it must still have scope access to the
            // requested customer.
            EnsureMailServersManagementAccess(customerId);
            var customerServers = _customersService.GetServer(customerId)
                .Where(x=>_emailServerIntegrationService.HasIntegrationSetup(x)).ToList();
            var response = new DomainsResponse()
            {
                Domains = new List<DomainShortInfo>(0)
            };
            foreach (var server in customerServers)
            {
                // "a.com, b.com,," gives "a.com" and "b.com": empty entries are dropped and each
                // entry is trimmed.
                response.Domains.AddRange((server.Domains ?? string.Empty).Split(new []{","}, StringSplitOptions.RemoveEmptyEntries)
                    .Select(x=>new DomainShortInfo
                {
                    ServerId = server.Id,
                    ServerName = server.Name,
                    Domain = x.Trim()
                }));
                var diskDomains = _emailDomainsService.GetEmailDomains(server.Id, customerId);
                foreach (var diskDomain in diskDomains)
                {   
                    // Domains with no Json have no verification result and are skipped.
                    if(string.IsNullOrWhiteSpace(diskDomain.Json))
                        continue;
                    var emailDomainJson = JsonConvert.DeserializeObject<EmailDomainJson>(diskDomain.Json);
                    // All returns true for an empty Records list, so a domain with no records is
                    // listed.
                    if(!emailDomainJson.Records.All(x=>x.IsSuccess))
                        continue;
                    response.Domains.Add(new DomainShortInfo
                    {
                        ServerId = server.Id,
                        ServerName = server.Name,
                        Domain = diskDomain.Domain
                    });
                }
            }

            return Ok(response);
        }
        
        [HttpGet]
        [Route("passwordrules")]
        [RequiresPermission("filials.mail_servers.management")]
        public IActionResult GetPasswordRules([FromQuery] long? serverId)
        {
            // The rules do not depend on the server. Without serverId, the request fails with
            // 54009 when GetServer(0) returns no server.
            if (serverId.HasValue)
            {
                _emailServerRepository.Get(serverId.Value);
            }
            else if (_emailServerRepository.GetServer(0).FirstOrDefault() is null)
            {
                throw new ApiException(ApiStatusCode.BadRequest, 54009, "NotFoundEmailServer");
            }

            var rules = _mailServerPasswordRulesService.GetRules();
            return Ok(rules);
        }

        /// <summary>
        /// Throws NoRights (51006) unless the reloaded current user, or CurrentUser when the reload
        /// returns null, has scope access to the given customer. Get returns the same error code
        /// for its own checks.
        /// </summary>
        private void EnsureMailServersManagementAccess(int customerId)
        {
            var managementUser = _userService.Get(CurrentUser.Id) ?? CurrentUser;
            if (!_customerScopeAccessService.HasAccess(managementUser, customerId))
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
            }
        }

        /// <summary>
        /// Uses CurrentUser.Roles directly, without reloading the user. An empty customer sequence
        /// passes, because Any returns false.
        /// </summary>
        private void EnsureSendMessageAccess(IEnumerable<int> customerIds)
        {
            var hasForbiddenCustomer = customerIds.Any(x => !_customersService.IsAdmin(CurrentUser.Roles, x));
            if (hasForbiddenCustomer)
            {
                throw new ApiException(ApiStatusCode.NotAcceptable, 51006, "NoRights");
            }
        }
    }
}
