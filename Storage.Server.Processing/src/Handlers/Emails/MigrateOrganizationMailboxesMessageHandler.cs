/*
 * Fans one organization-wide request out into one mailbox migration message per email record of a
 * customer's users, all aimed at a single destination IMAP server. Handle checks the request and
 * the destination, then loads the customer's users and each user's email records.
 * BuildMigrationMessage filters each record and turns it into a message, using GetPassword,
 * IsSameServer and CreateConnection, and Handle publishes that message on the bus. Invalid
 * requests and skipped records are only logged, never thrown.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Auth;

namespace Storage.Server.Processing.Handlers.Emails;

public sealed class MigrateOrganizationMailboxesMessageHandler : IMessageHandler<MigrateOrganizationMailboxesMessage>
{
    private readonly IUserRepository _userRepository;
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly IEmailServerRepository _emailServerRepository;
    private readonly ICsCryptoStorageService _cryptoStorageService;
    private readonly ISingleRmqBus _bus;
    private readonly ILogger _logger;

    public MigrateOrganizationMailboxesMessageHandler(
        IUserRepository userRepository,
        IUserEmailRepository userEmailRepository,
        IEmailServerRepository emailServerRepository,
        ICsCryptoStorageService cryptoStorageService,
        ISingleRmqBus bus,
        ILoggerFactory loggerFactory)
    {
        _userRepository = userRepository;
        _userEmailRepository = userEmailRepository;
        _emailServerRepository = emailServerRepository;
        _cryptoStorageService = cryptoStorageService;
        _bus = bus;
        _logger = loggerFactory.CreateLogger<MigrateOrganizationMailboxesMessageHandler>();
    }

    public void Handle(MigrateOrganizationMailboxesMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Missing ids, an unknown destination, or a destination without an IMAP host and port each
        // end the handler with a warning and nothing published. An id of zero or below counts as
        // missing.
        if (message.CustomerId <= 0)
        {
            _logger.LogWarning("CustomerId is not specified in migration request");
            return;
        }

        if (message.EmailServerId <= 0)
        {
            _logger.LogWarning("EmailServerId is not specified for migration of customer {CustomerId}", message.CustomerId);
            return;
        }

        var destinationServer = _emailServerRepository.Get(message.EmailServerId);
        if (destinationServer is null)
        {
            _logger.LogWarning("Destination email server {EmailServerId} was not found", message.EmailServerId);
            return;
        }

        if (string.IsNullOrWhiteSpace(destinationServer.ImapServer) || destinationServer.ImapPort <= 0)
        {
            _logger.LogWarning("Destination server {EmailServerId} has no IMAP settings", message.EmailServerId);
            return;
        }

        // The repository takes a list of customer ids, so the one customer is wrapped in a
        // single-item list. A null or empty result ends the run as an informational case.
        var users = _userRepository.GetUsersByCustomers(new List<int> { message.CustomerId });
        if (users is null || users.Count == 0)
        {
            _logger.LogInformation("No users found for customer {CustomerId}", message.CustomerId);
            return;
        }

        // One prefix is shared by every message from this request. With CorrelationId "batch1" and
        // email record 17, the published id is "batch1:17". When no id is given, a new GUID in
        // 32-digit hyphen-free form is used.
        var correlationPrefix = string.IsNullOrEmpty(message.CorrelationId)
            ? Guid.NewGuid().ToString("N")
            : message.CorrelationId;
        var queued = 0;

        // Users with no email records are passed over. Each record of the other users is tried on
        // its own, so one skipped record does not stop the rest.
        foreach (var user in users)
        {
            var emails = _userEmailRepository.GetByUserId(user.Id);
            if (emails is null || emails.Count == 0)
            {
                continue;
            }

            foreach (var email in emails)
            {
                var migrationMessage = BuildMigrationMessage(
                    email,
                    destinationServer,
                    correlationPrefix,
                    message.SourceAllowInvalidCertificates,
                    message.DestinationAllowInvalidCertificates);
                if (migrationMessage is null)
                {
                    continue;
                }

                // Messages go out one at a time as they are built. If Publish throws, the messages
                // already handed to the bus stay there and the summary below is not logged.
                _bus.Publish(migrationMessage);
                queued++;

                _logger.LogInformation(
                    "Queued IMAP migration for customer {CustomerId}, user {UserId}, email {Email}",
                    message.CustomerId,
                    email.UserId,
                    email.Email);
            }
        }

        _logger.LogInformation("Migration tasks queued: {Count} for customer {CustomerId}", queued, message.CustomerId);
    }

    /// <summary>
    /// Checks run in a fixed order: source server present with host and port, source differs from
    /// destination, non-empty password, then both connections. The first failure logs its reason
    /// with the email id and returns null, which Handle treats as a skip.
    /// </summary>
    private MigrateImapMailboxMessage? BuildMigrationMessage(
        UserEmail email,
        EmailServer destinationServer,
        string correlationPrefix,
        bool sourceAllowInvalid,
        bool destinationAllowInvalid)
    {
        if (email.EmailServer is null)
        {
            _logger.LogWarning("Email {EmailId} skipped: source server not configured", email.Id);
            return null;
        }

        if (string.IsNullOrWhiteSpace(email.EmailServer.ImapServer) || email.EmailServer.ImapPort <= 0)
        {
            _logger.LogWarning("Email {EmailId} skipped: IMAP settings are missing for source", email.Id);
            return null;
        }

        if (IsSameServer(email.EmailServer, destinationServer))
        {
            _logger.LogInformation("Email {EmailId} already points to destination server, skipping", email.Id);
            return null;
        }

        var password = GetPassword(email);
        if (string.IsNullOrEmpty(password))
        {
            _logger.LogWarning("Email {EmailId} skipped: password is empty", email.Id);
            return null;
        }

        var source = CreateConnection(email, email.EmailServer, password, sourceAllowInvalid);
        if (source is null)
        {
            _logger.LogWarning("Email {EmailId} skipped: unable to compose source connection", email.Id);
            return null;
        }

        var destination = CreateConnection(email, destinationServer, password, destinationAllowInvalid);
        if (destination is null)
        {
            _logger.LogWarning("Email {EmailId} skipped: unable to compose destination connection", email.Id);
            return null;
        }

        return new MigrateImapMailboxMessage
        {
            Source = source,
            Destination = destination,
            CorrelationId = $"{correlationPrefix}:{email.Id}"
        };
    }

    /// <summary>
    /// Both connections carry the address, login and password from the email record. Host, port,
    /// login type, security mode and certificate leniency come from the given server and flag. A
    /// null server, or one without host or port, gives null.
    /// </summary>
    private static ImapMailboxConnection? CreateConnection(
        UserEmail email,
        EmailServer? server,
        string password,
        bool allowInvalidCertificates)
    {
        if (server is null)
        {
            return null;
        }

        if (string.IsNullOrWhiteSpace(server.ImapServer) || server.ImapPort <= 0)
        {
            return null;
        }

        return new ImapMailboxConnection
        {
            Email = email.Email,
            Login = email.Login,
            Password = password,
            Server = server.ImapServer,
            Port = server.ImapPort,
            LoginType = server.ImapLoginType,
            ConnectionSecurity = server.ImapConnectionType,
            AllowInvalidCertificates = allowInvalidCertificates
        };
    }

    /// <summary>
    /// Servers match when their ports are equal and their host names are equal ignoring letter
    /// case. So one host written in different case on port 993 counts as the same server, while
    /// that host on 143 and on 993 does not.
    /// </summary>
    private static bool IsSameServer(EmailServer left, EmailServer right)
    {
        if (left is null || right is null)
        {
            return false;
        }

        return left.ImapPort == right.ImapPort
               && string.Equals(left.ImapServer, right.ImapServer, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A null or empty stored value is returned unchanged, so the caller skips that record.
    /// Otherwise the value is decrypted. If decryption throws, a warning is logged and the stored
    /// value itself is returned and used as the password.
    /// </summary>
    private string GetPassword(UserEmail email)
    {
        if (string.IsNullOrEmpty(email.Password))
        {
            return email.Password;
        }

        try
        {
            return _cryptoStorageService.Decrypt(email.Password);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to decrypt password for email {EmailId}", email.Id);
            return email.Password;
        }
    }
}
