/*
 * Queues mailbox migrations for every email record of one customer's users toward a destination
 * IMAP server, creating each mailbox on that server first. TryPrepareIntegratedMigrationContext
 * checks the request, loads the destination, requires the integration service to report it as set
 * up, and loads the users. Handle then walks each user's email records. For each one,
 * PrepareMigrationMessage filters the record, provisions it through EnsureDestinationMailbox and
 * builds the connections. Each message is published with a shared prefix plus the email record id,
 * and every skip is logged rather than thrown.
 */
using Bsa.Msa.Common.Services.MessageHandling;
using Bsa.Msa.RabbitMq.Core.Interfaces;
using Microsoft.Extensions.Logging;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Auth;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Emails;

namespace Storage.Server.Processing.Handlers.Emails;

public sealed class MigrateOrganizationToIntegratedMailboxesMessageHandler : IMessageHandler<MigrateOrganizationToIntegratedMailboxesMessage>
{
    private readonly IUserRepository _userRepository;
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly IEmailServerRepository _emailServerRepository;
    private readonly ICsCryptoStorageService _cryptoStorageService;
    private readonly IEmailServerIntegrationService _emailServerIntegrationService;
    private readonly ISingleRmqBus _bus;
    private readonly ILogger _logger;

    public MigrateOrganizationToIntegratedMailboxesMessageHandler(
        IUserRepository userRepository,
        IUserEmailRepository userEmailRepository,
        IEmailServerRepository emailServerRepository,
        ICsCryptoStorageService cryptoStorageService,
        IEmailServerIntegrationService emailServerIntegrationService,
        ISingleRmqBus bus,
        ILoggerFactory loggerFactory)
    {
        _userRepository = userRepository;
        _userEmailRepository = userEmailRepository;
        _emailServerRepository = emailServerRepository;
        _cryptoStorageService = cryptoStorageService;
        _emailServerIntegrationService = emailServerIntegrationService;
        _bus = bus;
        _logger = loggerFactory.CreateLogger<MigrateOrganizationToIntegratedMailboxesMessageHandler>();
    }

    public void Handle(MigrateOrganizationToIntegratedMailboxesMessage message)
    {
        // A null message throws from the preparation method. Every other invalid request returns
        // false after logging, and nothing is published.
        if (!TryPrepareIntegratedMigrationContext(message, out var destinationServer, out var users))
        {
            return;
        }

        // The whole batch shares this prefix: CorrelationId "run5" with email record 42 yields
        // "run5:42". A missing id is replaced by a new GUID in hyphen-free 32-digit form.
        var correlationPrefix = string.IsNullOrEmpty(message.CorrelationId)
            ? Guid.NewGuid().ToString("N")
            : message.CorrelationId;
        var queued = 0;

        // The null-forgiving operators rely on the preparation method having set both users and
        // destinationServer whenever it returned true.
        foreach (var user in users!)
        {
            var emails = _userEmailRepository.GetByUserId(user.Id);
            if (emails is null || emails.Count == 0)
            {
                continue;
            }

            foreach (var email in emails)
            {
                var migrationMessage = PrepareMigrationMessage(
                    email,
                    destinationServer!,
                    correlationPrefix,
                    message.SourceAllowInvalidCertificates,
                    message.DestinationAllowInvalidCertificates);
                if (migrationMessage is null)
                {
                    continue;
                }

                // Publishing happens inside the loop. If Publish throws, the run stops, earlier
                // messages are already on the bus, and no summary is logged.
                _bus.Publish(migrationMessage);
                queued++;

                _logger.LogInformation(
                    "Queued integrated IMAP migration for customer {CustomerId}, user {UserId}, email {Email}",
                    message.CustomerId,
                    email.UserId,
                    email.Email);
            }
        }

        _logger.LogInformation("Integrated migration tasks queued: {Count} for customer {CustomerId}", queued, message.CustomerId);
    }

    /// <summary>
    /// The mailbox is provisioned only after the source settings, the server difference and the
    /// password have passed. That happens before the connections are composed, so a mailbox created
    /// here stays even if a connection cannot be built afterwards.
    /// </summary>
    private MigrateImapMailboxMessage? PrepareMigrationMessage(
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

        // The value from GetPassword is sent to the destination for provisioning and is also used
        // for both connections. It is either the decrypted password or, when decryption fails, the
        // stored value.
        var password = GetPassword(email);
        if (string.IsNullOrEmpty(password))
        {
            _logger.LogWarning("Email {EmailId} skipped: password is empty", email.Id);
            return null;
        }

        if (!EnsureDestinationMailbox(email, destinationServer, password))
        {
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
    /// Builds a temporary email record that copies address, login and user id from the source but
    /// points at the destination server and carries the plain password, then asks the integration
    /// service to add it. It returns true if the call returns, or if it throws ApiException with
    /// error code 54015, which is logged at debug level as an existing mailbox. Any other
    /// ApiException logs a warning and any other exception logs an error; both return false, and
    /// the caller skips the record.
    /// </summary>
    private bool EnsureDestinationMailbox(
        UserEmail email,
        EmailServer destinationServer,
        string password)
    {
        var destinationEmail = new UserEmail
        {
            Email = email.Email,
            Login = email.Login,
            Password = password,
            UserId = email.UserId,
            EmailServer = destinationServer
        };

        try
        {
            _emailServerIntegrationService.AddEmailCheckExists(destinationEmail.Email, password, destinationEmail);
            return true;
        }
        catch (ApiException exists) when (exists.ErrorCodes == 54015)
        {
            _logger.LogDebug("Mailbox {Email} already exists on server {ServerId}", email.Email, destinationServer.Id);
            return true;
        }
        catch (ApiException apiEx)
        {
            _logger.LogWarning(apiEx, "Unable to provision mailbox {Email} on server {ServerId}", email.Email, destinationServer.Id);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to ensure mailbox {Email} on server {ServerId}", email.Email, destinationServer.Id);
            return false;
        }
    }

    /// <summary>
    /// Both connections share the address, login and password from the email record. Host, port,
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
    /// Ports must be equal and host names equal ignoring letter case. When either side is null the
    /// result is false, so the source is treated as a different server.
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
    /// Null or empty stored passwords come back unchanged, so the caller skips the record. A
    /// decryption failure is logged, and the stored value is returned in place of a decrypted one.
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

    private bool TryPrepareIntegratedMigrationContext(
        MigrateOrganizationToIntegratedMailboxesMessage message,
        out EmailServer? destinationServer,
        out List<ShortUser>? users)
    {
        ArgumentNullException.ThrowIfNull(message);

        // Both out values are cleared first, so every early false return leaves them null.
        // destinationServer stays set when a later check fails, but Handle does not use it then.
        destinationServer = null;
        users = null;

        if (message.CustomerId <= 0)
        {
            _logger.LogWarning("CustomerId is not specified in integrated migration request");
            return false;
        }

        if (message.EmailServerId <= 0)
        {
            _logger.LogWarning("EmailServerId is not specified for integrated migration of customer {CustomerId}", message.CustomerId);
            return false;
        }

        destinationServer = _emailServerRepository.Get(message.EmailServerId);
        if (destinationServer is null)
        {
            _logger.LogWarning("Destination email server {EmailServerId} was not found", message.EmailServerId);
            return false;
        }

        if (string.IsNullOrWhiteSpace(destinationServer.ImapServer) || destinationServer.ImapPort <= 0)
        {
            _logger.LogWarning("Destination server {EmailServerId} has no IMAP settings", message.EmailServerId);
            return false;
        }

        // Besides an IMAP host and port, the destination must pass the integration service's setup
        // check, because each mailbox is created through that service.
        if (!_emailServerIntegrationService.HasIntegrationSetup(destinationServer))
        {
            _logger.LogWarning("Destination server {EmailServerId} does not have KS2024 integration configured", message.EmailServerId);
            return false;
        }

        users = _userRepository.GetUsersByCustomers(new List<int> { message.CustomerId });
        if (users is null || users.Count == 0)
        {
            _logger.LogInformation("No users found for customer {CustomerId}", message.CustomerId);
            return false;
        }

        return true;
    }
}
