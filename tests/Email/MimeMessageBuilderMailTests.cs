/*
 * Sends two messages made by MimeMessageBuilder through the local SMTP server and checks them in
 * the IMAP inbox. The first comes from a stored EmailMessage and is turned into text and parsed
 * back before sending. The second is an invitation built from a CalendarDav. Both subjects share
 * one random tag, so one subject search finds this run's pair. The two are then told apart by
 * subject and checked field by field, and the invitation is also read through AttachmentsHelper.
 */
using System.Text;
using DevGroup.iCalendar;
using DevGroup.iCalendar.Components;
using DevGroup.iCalendar.Enums;
using DevGroup.iCalendar.Serialization;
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
/// Messages that MimeMessageBuilder makes (a stored message with an attachment, as the sending
/// stage builds it, and an invitation with its calendar), kept as text the way the outbox stores
/// them, sent to the local postfix and read back from alice's dovecot inbox.
/// </summary>
public sealed class MimeMessageBuilderMailTests
{
    /// <summary>
    /// The builder gets null as its constructor argument; only its conversion methods and Create
    /// are called.
    /// </summary>
    private readonly MimeMessageBuilder _builder = new(null!);
    private readonly SaslMechanismProvider _sasl = new(new StoredAsIsCrypto(), NullLogger<SaslMechanismProvider>.Instance);
    private readonly SmtpConnectionProvider _smtp = new(NullLogger<SmtpConnectionProvider>.Instance, new CheckedCertificates());
    private readonly ImapConnectionProvider _imap = new(NullLoggerFactory.Instance, new CheckedCertificates());

    [Fact]
    public async Task BuiltMessageAndInvitationArriveWithTheirAttachmentAndCalendar()
    {
        var bob = Mailbox("bob", "bob-password", EmailLoginType.Plain);
        var alice = Mailbox("alice", "alice-password", EmailLoginType.Login);
        var tag = Guid.NewGuid().ToString("N");
        // The event UID includes the tag, so the parsed calendar can be matched to this run.
        var uid = "event-" + tag;

        // Has a display-name form in To, both bodies, the Important flag and one base64
        // attachment; each is checked again after delivery.
        var stored = new EmailMessage
        {
            Subject = "builder message " + tag,
            FromAddress = bob.Email,
            To = new List<string> { "Alice <" + alice.Email + ">" },
            Body = "plain text of the message",
            HtmlBody = "<p>html text of the message</p>",
            Important = true,
            Attachments = new List<EmailMessageAttachment>
            {
                new() { FileName = "note.txt", MimeType = "text/plain", Base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes("attached note")) }
            }
        };
        // The user's name becomes the sender's display name.
        var message = _builder.ToMimeMessage(stored, new Storage.Server.Contracts.Models.User { Name = "Bob Builder" });
        // The outbox keeps the message as text and the sending stage reads it back.
        message = _builder.StringToMessage(_builder.MessageToString(message));

        // Method REQUEST marks the calendar as an invitation, and the fetch side is expected to
        // read the same Method back.
        var calendar = new CalendarDav { Method = Method.REQUEST };
        calendar.Events.Add(new EventDav
        {
            UID = uid,
            Summary = "planning " + tag,
            Start = new DateTime(2030, 1, 10, 9, 0, 0, DateTimeKind.Utc),
            End = new DateTime(2030, 1, 10, 10, 0, 0, DateTimeKind.Utc),
            Organizer = new ContactDav { Name = "Bob", Email = bob.Email },
            Attendees = new List<Attendee> { new() { Email = alice.Email, Name = "Alice", Rsvp = true } }
        });
        // Create takes the subject, plain and HTML bodies, sender, recipient and the calendar.
        var invitation = _builder.Create("invitation " + tag, "come", "<p>come</p>",
            new MailboxAddress("Bob", bob.Email), new MailboxAddress("Alice", alice.Email), calendar);

        // Both messages go over one SMTP connection, which is disposed after the second send.
        var bobSasl = _sasl.GetSaslMechanisms(bob, EmailSaslMechanismType.All);
        using (var smtp = await _smtp.GetSmtpConnectionAsync(bob, bobSasl.SmtpSaslMechanism, CancellationToken.None))
        {
            Assert.Equal(EmailProtocolConnectionStatus.Success, smtp.Status);
            await smtp.SendAsync(message, CancellationToken.None);
            await smtp.SendAsync(invitation, CancellationToken.None);
        }

        var aliceSasl = _sasl.GetSaslMechanisms(alice, EmailSaslMechanismType.Imap);
        using var imap = await _imap.GetImapConnectionAsync(alice, aliceSasl.ImapSaslMechanism, CancellationToken.None);
        Assert.Equal(EmailProtocolConnectionStatus.Success, imap.Status);
        var inbox = await imap.GetSpecialFolderAsync(SpecialUseFolder.Inbox, CancellationToken.None);
        await inbox.OpenAsync(FolderAccess.ReadOnly);
        IList<UniqueId> found = Array.Empty<UniqueId>();
        // Polls until both messages are found, up to 40 times, 250 ms apart.
        for (var i = 0; i < 40 && found.Count < 2; i++)
        {
            await Task.Delay(250);
            await inbox.CheckAsync();
            found = await inbox.SearchAsync(SearchQuery.SubjectContains(tag));
        }
        // Exactly two, since the tag appears in no other subject.
        Assert.Equal(2, found.Count);

        var received = new List<MimeMessage>();
        foreach (var id in found)
            received.Add(await inbox.GetMessageAsync(id));

        // No order of the search results is assumed, so each message is picked by its subject.
        var receivedMessage = received.Single(x => x.Subject == stored.Subject);
        Assert.Equal("Bob Builder", receivedMessage.From.Mailboxes.Single().Name);
        Assert.Equal(alice.Email, receivedMessage.To.Mailboxes.Single().Address);
        // Important = true comes back as High importance.
        Assert.Equal(MessageImportance.High, receivedMessage.Importance);
        Assert.Equal("plain text of the message", receivedMessage.TextBody.Trim());
        Assert.Contains("html text of the message", receivedMessage.HtmlBody);
        // Only the note counts as an attachment; the plain and HTML bodies do not.
        var note = (MimePart)receivedMessage.Attachments.Single();
        Assert.Equal("note.txt", note.FileName);
        using (var content = new MemoryStream())
        {
            // DecodeToAsync undoes the transfer encoding, so the bytes are the original UTF-8
            // text.
            await note.Content.DecodeToAsync(content);
            Assert.Equal("attached note", Encoding.UTF8.GetString(content.ToArray()));
        }

        // The fetch stage finds the invitation's calendar the way EmailFetchService does.
        var receivedInvitation = received.Single(x => x.Subject == "invitation " + tag);
        // With checkEventInvite set, the call returns the invite, whose CalDavBody holds the
        // calendar text.
        var invite = AttachmentsHelper.ExtractAttachments(receivedInvitation, new EmailMessage(), checkEventInvite: true);
        Assert.NotNull(invite);
        // The calendar text parses to exactly one calendar, holding one event.
        var parsed = Serializer.Deserialize(invite!.CalDavBody).Single();
        Assert.Equal(Method.REQUEST, parsed.Method);
        var receivedEvent = parsed.Events.Single();
        Assert.Equal(uid, receivedEvent.UID);
        Assert.Equal(bob.Email, receivedEvent.Organizer.Email, ignoreCase: true);
        Assert.Equal(alice.Email, receivedEvent.Attendees.Single().Email, ignoreCase: true);
        // The invitation's plain body is still the text passed to Create.
        Assert.Equal("come", receivedInvitation.TextBody.Trim());
    }
}
