using MimeKit;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Entities.Email;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.AccessRights;
using Storage.Server.Services.Emails;

namespace Storage.Server.Services.Impl.Emails;

/// <summary>
/// Recalls a sent message from chosen recipients. A request is stored per Message-ID and recipient
/// address; the recipients' mailboxes on this server carry it out when they are next fetched
/// (EmailFetchService deletes the message if still unread and writes the result), and requests
/// left open expire. Recipients without a mailbox here fail at once as NotInternal.
/// </summary>
public sealed class EmailMessageRevokeService : IEmailMessageRevokeService
{
    private readonly IEmailMessageRepository _emailMessageRepository;
    private readonly IEmailMessageRevokeRepository _emailMessageRevokeRepository;
    private readonly IUserEmailRepository _userEmailRepository;
    private readonly IEmailAccessRightsService _emailAccessRightsService;

    public EmailMessageRevokeService(
        IEmailMessageRepository emailMessageRepository,
        IEmailMessageRevokeRepository emailMessageRevokeRepository,
        IUserEmailRepository userEmailRepository,
        IEmailAccessRightsService emailAccessRightsService)
    {
        _emailMessageRepository = emailMessageRepository;
        _emailMessageRevokeRepository = emailMessageRevokeRepository;
        _userEmailRepository = userEmailRepository;
        _emailAccessRightsService = emailAccessRightsService;
    }

    /// <summary>
    /// The recipients of the message (of those asked for; all when none are given) that have a
    /// mailbox on this server, so that the message can be recalled from them.
    /// </summary>
    public List<string> CanRevokeEmailMessage(long id, List<string> recipientEmails, User user)
    {
        var message = GetSentMessage(id, user, AccessType.Read);
        var recipients = GetRecipients(message, recipientEmails);
        if (recipients.Count == 0)
            return new List<string>();

        var internalEmails = GetInternalEmails(recipients);
        return recipients.Where(internalEmails.Contains).ToList();
    }

    /// <summary>
    /// Stores a revoke request (with a Pending result) for each internal recipient and a failed
    /// NotInternal result for the others, and returns the results of the message.
    /// </summary>
    public RevokeEmailMessageInfo RevokeEmailMessage(long id, List<string> recipientEmails, User user)
    {
        var message = GetSentMessage(id, user, AccessType.Write);
        var recipients = GetRecipients(message, recipientEmails);
        var messageId = message.MessageId.Trim();

        var mailboxes = recipients.Count == 0
            ? new List<UserEmail>()
            : _userEmailRepository.GetAllByEmails(recipients) ?? new List<UserEmail>();

        var results = new List<RevokeEmailMessageResultInfo>();
        foreach (var recipient in recipients)
        {
            var recipientMailboxes = mailboxes
                .Where(x => string.Equals(x.Email?.Trim(), recipient, StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (recipientMailboxes.Count == 0)
            {
                results.Add(new RevokeEmailMessageResultInfo
                {
                    MessageId = messageId,
                    Email = recipient,
                    Result = RevokeEmailMessageResult.Failed,
                    FailureReason = RevokeEmailMessageFailureReason.NotInternal
                });
                continue;
            }

            // A result left from an earlier request without a mailbox is dropped before asking again.
            _emailMessageRevokeRepository.DeleteExternalRevokeResult(messageId, recipient);
            _emailMessageRevokeRepository.SaveRevokeRequest(messageId, recipient);
            foreach (var mailbox in recipientMailboxes)
            {
                results.Add(new RevokeEmailMessageResultInfo
                {
                    MessageId = messageId,
                    Email = recipient,
                    UserEmailId = mailbox.Id,
                    Result = RevokeEmailMessageResult.Pending,
                    FailureReason = RevokeEmailMessageFailureReason.None
                });
            }
        }

        if (results.Count > 0)
            _emailMessageRevokeRepository.SaveRevokeResults(results);

        return new RevokeEmailMessageInfo
        {
            EmailMessageId = message.Id,
            MessageId = messageId,
            Results = _emailMessageRevokeRepository.GetRevokeResults(messageId) ?? new List<RevokeEmailMessageResultInfo>()
        };
    }

    /// <summary>
    /// The revoke results of the messages the user can read; other ids and messages without a
    /// Message-ID are left out.
    /// </summary>
    public List<RevokeEmailMessageInfo> GetRevokeEmailMessageResults(List<long> ids, User user)
    {
        ArgumentNullException.ThrowIfNull(user);
        if (ids == null || ids.Count == 0)
            return new List<RevokeEmailMessageInfo>();

        var messages = (_emailMessageRepository.GetByIds(ids.Distinct().ToList()) ?? new List<EmailMessage>())
            .Where(x => !string.IsNullOrWhiteSpace(x.MessageId))
            .Where(x => _emailAccessRightsService.HasRightsToFolder(user, x.FolderId, AccessType.Read))
            .ToList();
        if (messages.Count == 0)
            return new List<RevokeEmailMessageInfo>();

        var results = _emailMessageRevokeRepository.GetRevokeResults(messages.Select(x => x.MessageId.Trim()).Distinct().ToList())
                      ?? new List<RevokeEmailMessageResultInfo>();

        return messages.Select(x => new RevokeEmailMessageInfo
        {
            EmailMessageId = x.Id,
            MessageId = x.MessageId.Trim(),
            Results = results.Where(r => string.Equals(r.MessageId, x.MessageId.Trim(), StringComparison.OrdinalIgnoreCase)).ToList()
        }).ToList();
    }

    private EmailMessage GetSentMessage(long id, User user, AccessType accessType)
    {
        ArgumentNullException.ThrowIfNull(user);

        var message = _emailMessageRepository.GetByIds(new List<long> { id })?.FirstOrDefault();
        if (message == null)
            throw new ApiException(ApiStatusCode.NotFound, $"Email message {id} not found");

        if (!_emailAccessRightsService.HasRightsToFolder(user, message.FolderId, accessType))
            throw new ApiException(ApiStatusCode.Forbidden);

        // Only a sent message, known to the recipients by its Message-ID, can be recalled.
        if (!message.WasSent || string.IsNullOrWhiteSpace(message.MessageId))
            throw new ApiException(ApiStatusCode.BadRequest, $"Email message {id} was not sent");

        return message;
    }

    /// <summary>
    /// The message's recipient addresses (To, Cc, Bcc), lower-cased, limited to the ones asked for.
    /// </summary>
    private static List<string> GetRecipients(EmailMessage message, List<string> recipientEmails)
    {
        var recipients = new List<string>();
        foreach (var value in (message.To ?? new List<string>())
                 .Concat(message.Cc ?? new List<string>())
                 .Concat(message.Bcc ?? new List<string>()))
        {
            recipients.AddRange(ParseAddresses(value));
        }

        var asked = (recipientEmails ?? new List<string>())
            .SelectMany(ParseAddresses)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return recipients
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(x => asked.Count == 0 || asked.Contains(x))
            .ToList();
    }

    private HashSet<string> GetInternalEmails(List<string> recipients)
    {
        return (_userEmailRepository.GetAllByEmails(recipients) ?? new List<UserEmail>())
            .Where(x => !string.IsNullOrWhiteSpace(x.Email))
            .Select(x => x.Email.Trim().ToLowerInvariant())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static IEnumerable<string> ParseAddresses(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return Array.Empty<string>();

        if (InternetAddressList.TryParse(value, out var list))
        {
            return list.Mailboxes
                .Where(x => !string.IsNullOrWhiteSpace(x.Address))
                .Select(x => x.Address.Trim().ToLowerInvariant())
                .ToList();
        }

        return new[] { value.Trim().ToLowerInvariant() };
    }
}
