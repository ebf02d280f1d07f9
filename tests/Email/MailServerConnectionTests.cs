/*
 * Exercises the mail connection providers against live local SMTP and IMAP servers. Mailbox builds
 * each account, and SaslMechanismProvider turns it into SASL mechanisms. The SMTP and IMAP
 * providers use those mechanisms to open connections. The first test sends a message as bob and
 * polls alice's inbox for it. The second breaks one setting at a time and checks the status each
 * provider reports.
 */
using MailKit;
using MailKit.Search;
using Microsoft.Extensions.Logging.Abstractions;
using MimeKit;
using Storage.Server.Common;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Auth;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using Storage.Server.Services.Impl.Emails;
using Xunit;

using static Storage.Server.Tests.Email.LocalMailboxes;

namespace Storage.Server.Tests.Email;

/// <summary>
/// Mail of the e-mail jobs over the local servers that scripts/mail-setup.sh starts (postfix on 25,
/// dovecot on 143, mailboxes alice and bob of storage.local), through the real SaslMechanismProvider,
/// SmtpConnectionProvider, ImapConnectionProvider and ImapConnection that EmailSessionPool uses.
/// </summary>
public sealed class MailServerConnectionTests
{
    /// <summary>
    /// StoredAsIsCrypto returns the password unchanged, so the mailbox's plain password is what
    /// reaches the server.
    /// </summary>
    private readonly SaslMechanismProvider _sasl = new(new StoredAsIsCrypto(), NullLogger<SaslMechanismProvider>.Instance);
    /// <summary>
    /// CheckedCertificates leaves SSL certificate checking switched on.
    /// </summary>
    private readonly SmtpConnectionProvider _smtp = new(NullLogger<SmtpConnectionProvider>.Instance, new CheckedCertificates());
    private readonly ImapConnectionProvider _imap = new(NullLoggerFactory.Instance, new CheckedCertificates());

    [Fact]
    public async Task MessageSentOverSmtpArrivesInTheRecipientsImapInbox()
    {
        // bob signs in with login type Plain and alice with Login, so both types are covered.
        var bob = Mailbox("bob", "bob-password", EmailLoginType.Plain);
        var alice = Mailbox("alice", "alice-password", EmailLoginType.Login);
        // A unique subject lets the search find this run's message and no earlier one.
        var subject = "storage test " + Guid.NewGuid().ToString("N");

        // All asks for both the SMTP and the IMAP mechanism.
        var bobSasl = _sasl.GetSaslMechanisms(bob, EmailSaslMechanismType.All);
        using (var smtp = await _smtp.GetSmtpConnectionAsync(bob, bobSasl.SmtpSaslMechanism, CancellationToken.None))
        {
            Assert.Equal(EmailProtocolConnectionStatus.Success, smtp.Status);
            var message = new MimeMessage();
            message.From.Add(MailboxAddress.Parse(bob.Email));
            message.To.Add(MailboxAddress.Parse(alice.Email));
            message.Subject = subject;
            message.Body = new TextPart("plain") { Text = "hello from bob" };
            await smtp.SendAsync(message, CancellationToken.None);
        }

        // Login type Login signs in with the local part of the address ("alice").
        Assert.Equal("alice", _sasl.GetEmailLogin(EmailLoginType.Login, alice));
        var aliceSasl = _sasl.GetSaslMechanisms(alice, EmailSaslMechanismType.Imap);
        // Asking for Imap only leaves the SMTP mechanism null.
        Assert.Null(aliceSasl.SmtpSaslMechanism);
        using var imap = await _imap.GetImapConnectionAsync(alice, aliceSasl.ImapSaslMechanism, CancellationToken.None);
        Assert.Equal(EmailProtocolConnectionStatus.Success, imap.Status);

        var inbox = await imap.GetSpecialFolderAsync(SpecialUseFolder.Inbox, CancellationToken.None);
        Assert.Equal(EmailFolderType.Inbox, alice.MapEmailFolder(inbox).Type);
        await inbox.OpenAsync(FolderAccess.ReadOnly);
        IList<UniqueId> found = Array.Empty<UniqueId>();
        // Polls up to 40 times, 250 ms apart, which gives delivery about 10 s.
        for (var i = 0; i < 40 && found.Count == 0; i++)
        {
            // Local delivery by postfix takes a moment.
            await Task.Delay(250);
            // CheckAsync asks the server for new messages in the already open folder before the
            // next search.
            await inbox.CheckAsync();
            found = await inbox.SearchAsync(SearchQuery.SubjectContains(subject));
        }

        Assert.Single(found);
        var received = await inbox.GetMessageAsync(found[0]);
        Assert.Equal(bob.Email, received.From.Mailboxes.Single().Address);
        Assert.Equal("hello from bob", received.TextBody.Trim());
    }

    [Fact]
    public async Task MissingSettingsWrongPasswordAndClosedPortGiveAStatusInsteadOfAnException()
    {
        var alice = Mailbox("alice", "alice-password", EmailLoginType.Login);
        // Mechanisms from a valid mailbox are reused for the broken ones, because a mailbox
        // without a server gets none.
        var sasl = _sasl.GetSaslMechanisms(alice, EmailSaslMechanismType.All);

        var noServer = Mailbox("alice", "alice-password", EmailLoginType.Login);
        noServer.EmailServer = null;
        Assert.Null(_sasl.GetSaslMechanisms(noServer, EmailSaslMechanismType.All));
        using (var imap = await _imap.GetImapConnectionAsync(noServer, sasl.ImapSaslMechanism, CancellationToken.None))
            Assert.Equal(EmailProtocolConnectionStatus.ConfigurationError, imap.Status);
        using (var smtp = await _smtp.GetSmtpConnectionAsync(noServer, sasl.SmtpSaslMechanism, CancellationToken.None))
        {
            Assert.Equal(EmailProtocolConnectionStatus.ConfigurationError, smtp.Status);
            // The failed SMTP connection object is still returned, but sending through it throws
            // InvalidOperationException.
            await Assert.ThrowsAsync<InvalidOperationException>(() => smtp.SendAsync(new MimeMessage(), CancellationToken.None));
        }

        var noPort = Mailbox("alice", "alice-password", EmailLoginType.Login);
        // A port of 0 also counts as missing configuration.
        noPort.EmailServer.ImapPort = 0;
        using (var imap = await _imap.GetImapConnectionAsync(noPort, sasl.ImapSaslMechanism, CancellationToken.None))
            Assert.Equal(EmailProtocolConnectionStatus.ConfigurationError, imap.Status);

        var wrongPassword = Mailbox("alice", "not-her-password", EmailLoginType.Login);
        var wrongSasl = _sasl.GetSaslMechanisms(wrongPassword, EmailSaslMechanismType.Imap);
        using (var imap = await _imap.GetImapConnectionAsync(wrongPassword, wrongSasl.ImapSaslMechanism, CancellationToken.None))
        {
            Assert.Equal(EmailProtocolConnectionStatus.AuthenticationError, imap.Status);
            // After a rejected login no client is kept, and StatusError names the protocol, host
            // and port.
            Assert.Null(imap.Client);
            Assert.Contains("IMAP authentication on 127.0.0.1:143 failed", imap.StatusError);
        }

        var closedPort = Mailbox("bob", "bob-password", EmailLoginType.Plain);
        // Port 1 should refuse the connection, which gives ConnectError before any login; alice's
        // SMTP mechanism is reused here with bob's mailbox.
        closedPort.EmailServer.SmtpPort = 1;
        using (var smtp = await _smtp.GetSmtpConnectionAsync(closedPort, sasl.SmtpSaslMechanism, CancellationToken.None))
        {
            Assert.Equal(EmailProtocolConnectionStatus.ConnectError, smtp.Status);
            Assert.Contains("SMTP connect to 127.0.0.1:1 failed", smtp.StatusError);
        }
    }
}
