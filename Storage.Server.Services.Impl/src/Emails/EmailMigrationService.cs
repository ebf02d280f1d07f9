/*
 * Copies every message and folder from one IMAP mailbox into another over two MailKit connections.
 * Migrate connects both sides, copies INBOX first, then walks the source root folders, putting
 * children of the source INBOX under the destination INBOX and recreating every other folder tree
 * under the destination root. For each folder pair, CopyFolder skips source messages whose
 * Message-ID is already in the destination and appends the rest with their flags and internal
 * date. A folder that cannot be opened is logged and skipped, while any other failure stops the
 * run and is logged and rethrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

using MailKit;
using MailKit.Net.Imap;
using MailKit.Search;
using MailKit.Security;

using Microsoft.Extensions.Logging;

using MimeKit;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Services.Emails;

using SaslMechanism = MailKit.Security.SaslMechanism;
using CancellationToken = System.Threading.CancellationToken;

namespace Storage.Server.Services.Impl.Emails;

public sealed class EmailMigrationService : IEmailMigrationService
{
    private readonly ILogger _logger;

    public EmailMigrationService(ILoggerFactory loggerFactory)
    {
        _logger = loggerFactory.CreateLogger<EmailMigrationService>();
    }

    public void Migrate(MigrateImapMailboxMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        if (message.Source == null)
            throw new ArgumentException("Source mailbox connection settings required", nameof(message));
        if (message.Destination == null)
            throw new ArgumentException("Destination mailbox connection settings required", nameof(message));

        // Both clients are disposed when Migrate exits, whether or not the copy succeeded.
        using var sourceClient = CreateAndConnectClient(message.Source, "source");
        using var destinationClient = CreateAndConnectClient(message.Destination, "destination");

        try
        {
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Start migrating mailbox {Email} -> {Destination}",
                    message.Source.Email ?? message.Source.Login, message.Destination.Email ?? message.Destination.Login); 
            }
            
            // INBOX is copied on its own because it may not be listed under the personal namespace
            // root, and the loop below copies only its children.
            CopyFolder(sourceClient.Inbox, destinationClient.Inbox);

            var sourceRoot = GetRootFolder(sourceClient);
            var destinationRoot = GetRootFolder(destinationClient);

            foreach (var folder in GetSubfolders(sourceRoot))
            {
                // The INBOX found under the root is not copied again; only its subfolders are
                // migrated, and they are nested under the destination INBOX.
                if (IsInbox(folder))
                {
                    foreach (var inboxChild in GetSubfolders(folder))
                    {
                        MigrateFolder(inboxChild, destinationClient.Inbox);
                    }

                    continue;
                }
                
                MigrateFolder(folder, destinationRoot);
            }

            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.LogInformation("Mailbox migration completed for {Email}",
                    message.Source.Email ?? message.Source.Login);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to migrate mailbox {Email}: {Message}",
                message.Source.Email ?? message.Source.Login, ex.Message);
            throw;
        }
    }

    /// <summary>
    /// Copies folders depth first: the matching destination folder is found or created, its
    /// messages are copied, then each child is handled the same way beneath it.
    /// </summary>
    private void MigrateFolder(IMailFolder sourceFolder, IMailFolder destinationParent)
    {
        var destinationFolder = EnsureFolder(destinationParent, sourceFolder);
        CopyFolder(sourceFolder, destinationFolder);

        foreach (var child in GetSubfolders(sourceFolder))
        {
            MigrateFolder(child, destinationFolder);
        }
    }

    private void CopyFolder(IMailFolder sourceFolder, IMailFolder destinationFolder)
    {
        if (sourceFolder == null || destinationFolder == null)
            return;

        // Open failures are logged and the folder is skipped, so one unreadable folder does not
        // stop the rest of the migration.
        try
        {
            sourceFolder.Open(FolderAccess.ReadOnly);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to open source folder {Folder}: {Message}",
                sourceFolder.FullName, ex.Message);
            return;
        }

        try
        {
            destinationFolder.Open(FolderAccess.ReadWrite);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to open destination folder {Folder}: {Message}",
                destinationFolder.FullName, ex.Message);
            // The source folder is already open at this point, so it is closed before returning.
            sourceFolder.Close();
            return;
        }

        try
        {
            // Message-IDs are collected before the source is read, so rerunning a migration does
            // not duplicate messages that carry a Message-ID.
            var existing = LoadExistingMessageIds(destinationFolder);
            var sourceMessages = sourceFolder.Search(SearchQuery.All);

            if (sourceMessages.Count == 0)
            {
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.LogDebug("Source folder {Folder} has no messages", sourceFolder.FullName);
                }

                return;
            }

            var summaries = sourceFolder.Fetch(sourceMessages, MessageSummaryItems.Envelope | MessageSummaryItems.Flags | MessageSummaryItems.InternalDate | MessageSummaryItems.UniqueId);

            foreach (var summary in summaries)
            {
                var id = summary.Envelope?.MessageId;
                // Messages without a Message-ID cannot be matched, so they are appended on every
                // run.
                if (!string.IsNullOrEmpty(id) && existing.Contains(id))
                    continue;

                var content = sourceFolder.GetMessage(summary.UniqueId);

                var flags = summary.Flags ?? MessageFlags.None;
                // If the server reports no internal date, the message's Date header is used
                // instead.
                var internalDate = summary.InternalDate ?? content.Date;

                destinationFolder.Append(content, flags, internalDate);

                if (!string.IsNullOrEmpty(id))
                {
                    // The new id is added so that a repeated Message-ID in the same source folder
                    // is appended only once.
                    existing.Add(id);
                }
            }
        }
        finally
        {
            // Both folders are closed on every path, including the early return for an empty
            // source.
            if (destinationFolder.IsOpen)
                destinationFolder.Close();

            if (sourceFolder.IsOpen)
                sourceFolder.Close();
        }
    }

    private static HashSet<string> LoadExistingMessageIds(IMailFolder destinationFolder)
    {
        // Message-IDs are compared case-insensitively.
        var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var uids = destinationFolder.Search(SearchQuery.All);
        if (uids.Count == 0)
            return result;

        var summaries = destinationFolder.Fetch(uids, MessageSummaryItems.Envelope);
        foreach (var summary in summaries)
        {
            var id = summary.Envelope?.MessageId;
            if (!string.IsNullOrEmpty(id))
            {
                result.Add(id);
            }
        }

        return result;
    }

    private ImapClient CreateAndConnectClient(ImapMailboxConnection connection, string caption)
    {
        ArgumentNullException.ThrowIfNull(connection);

        var client = new ImapClient();
        if (connection.AllowInvalidCertificates)
        {
            // When the connection allows invalid certificates, the callback accepts every server
            // certificate.
            client.ServerCertificateValidationCallback = (_, _, _, _) => true;
        }

        // A plain numeric cast, so the stored ConnectionSecurity values must match MailKit's
        // SecureSocketOptions values.
        var secureSocketOptions = (SecureSocketOptions)connection.ConnectionSecurity;
        
        try
        {
            client.Connect(connection.Server, connection.Port, secureSocketOptions);
        }
        catch (Exception)
        {
            // The client is disposed before the exception is rethrown, because the caller never
            // receives it.
            client.Dispose();
            throw;
        }

        if (connection.LoginType != EmailLoginType.ANONYMOUS)
        {
            var mechanism = GetMechanism(connection.LoginType);
            var credentials = new System.Net.NetworkCredential
            {
                UserName = GetLogin(connection),
                Password = connection.Password
            };
            
            var saslClient = SaslMechanism.Create(mechanism, credentials);
            // If no SASL mechanism is created, authentication is skipped and the client remains
            // connected but not authenticated.
            if (saslClient != null)
            {
                client.Authenticate(saslClient);
            }
        }

        if (_logger.IsEnabled(LogLevel.Information))
        {
            _logger.LogInformation("IMAP {Caption} connected to {Server}:{Port}",
                caption, connection.Server, connection.Port);
        }

        return client;
    }

    private static string GetMechanism(EmailLoginType loginType)
    {
        // Login types without their own entry fall back to the PLAIN mechanism.
        return loginType switch
        {
            EmailLoginType.Login => "LOGIN",
            EmailLoginType.ANONYMOUS => "ANONYMOUS",
            EmailLoginType.NTLM => "NTLM",
            EmailLoginType.XOAUTH2 => "XOAUTH2",
            _ => "PLAIN"
        };
    }

    /// <summary>
    /// Prefers the explicit login; for LOGIN authentication it falls back to the part of the email
    /// before the first '@', and otherwise to the full email address.
    /// </summary>
    private static string GetLogin(ImapMailboxConnection connection)
    {
        if (!string.IsNullOrEmpty(connection.Login))
            return connection.Login!;

        if (!string.IsNullOrEmpty(connection.Email) && connection.LoginType == EmailLoginType.Login)
        {
            var parts = connection.Email.Split('@');
            if (parts.Length > 0)
                return parts[0];
        }

        return connection.Email ?? connection.Login!;
    }

    private static IMailFolder? GetRootFolder(ImapClient client)
    {
        // The root is the folder of the first personal namespace; without one it is INBOX's
        // parent, or INBOX itself when that has no parent.
        var personalNamespace = client.PersonalNamespaces.FirstOrDefault();
        if (personalNamespace != null)
        {
            return client.GetFolder(personalNamespace);
        }

        return client.Inbox?.ParentFolder ?? client.Inbox;
    }

    private static IEnumerable<IMailFolder> GetSubfolders(IMailFolder? folder)
    {
        if (folder == null)
            yield break;

        foreach (var child in folder.GetSubfolders(false))
        {
            yield return child;
        }
    }

    private static bool IsInbox(IMailFolder? folder)
    {
        if (folder == null)
            return false;

        if ((folder.Attributes & FolderAttributes.Inbox) == FolderAttributes.Inbox)
            return true;

        // Servers that do not set the Inbox attribute are matched by the name INBOX, ignoring
        // case.
        return string.Equals(folder.FullName, "INBOX", StringComparison.OrdinalIgnoreCase);
    }

    private static IMailFolder EnsureFolder(IMailFolder destinationParent, IMailFolder sourceFolder)
    {
        ArgumentNullException.ThrowIfNull(destinationParent);
        ArgumentNullException.ThrowIfNull(sourceFolder);

        try
        {
            // Matches by the short name only, so a destination folder with the same name under the
            // same parent is reused and not created again.
            return destinationParent.GetSubfolder(sourceFolder.Name);
        }
        catch (FolderNotFoundException)
        {
            // A missing folder is created as one that can hold messages, so the append in
            // CopyFolder can write to it.
            return destinationParent.Create(sourceFolder.Name, true);
        }
    }
}
