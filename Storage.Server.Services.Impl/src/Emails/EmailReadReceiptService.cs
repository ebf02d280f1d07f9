/*
 * Sends a read receipt for a stored email message on behalf of the mailbox that received it.
 * SendReadReceiptAsync checks the caller, the message, the caller's read rights and that the
 * sender asked for a receipt, then finds the mailbox through the message's folder. It builds the
 * report with BuildMdn and sends it over an SMTP connection authenticated for that mailbox. Only
 * after a successful send does it store MdnSent, so a repeat call returns false without sending
 * again, while a failed send leaves the message eligible for another try.
 */
using Microsoft.Extensions.Logging;
using MimeKit;
using Storage.Server.Common.Consts;
using Storage.Server.Common.Exceptions;
using Storage.Server.Contracts;
using Storage.Server.Contracts.Emails;
using Storage.Server.Contracts.Models;
using Storage.Server.Dal.Emails;
using Storage.Server.Dal.Emails.Entities;
using Storage.Server.Services.Emails;
using Storage.Server.Services.Emails.Entities;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Storage.Server.Services.Impl.Emails
{
	/// <inheritdoc cref="IEmailReadReceiptService"/>
	public sealed class EmailReadReceiptService : IEmailReadReceiptService
	{
		private readonly IEmailService _emailService;
		private readonly IEmailMessageRepository _emailMessageRepository;
		private readonly IEmailFolderRepository _emailFolderRepository;
		private readonly IUserEmailRepository _userEmailRepository;
		private readonly ISaslMechanismProvider _saslMechanismProvider;
		private readonly ISmtpConnectionProvider _smtpConnectionProvider;
		private readonly ILogger<EmailReadReceiptService> _logger;

		/// <inheritdoc />
		public EmailReadReceiptService(
			IEmailService emailService,
			IEmailMessageRepository emailMessageRepository,
			IEmailFolderRepository emailFolderRepository,
			IUserEmailRepository userEmailRepository,
			ISaslMechanismProvider saslMechanismProvider,
			ISmtpConnectionProvider smtpConnectionProvider,
			ILogger<EmailReadReceiptService> logger)
		{
			_emailService = emailService;
			_emailMessageRepository = emailMessageRepository;
			_emailFolderRepository = emailFolderRepository;
			_userEmailRepository = userEmailRepository;
			_saslMechanismProvider = saslMechanismProvider;
			_smtpConnectionProvider = smtpConnectionProvider;
			_logger = logger;
		}

		/// <inheritdoc />
		public async Task<bool> SendReadReceiptAsync(long messageId, User user, CancellationToken ct = default)
		{
			// A missing user is rejected before any repository access.
			if (user == null)
				throw new ApiException(ApiStatusCode.Unauthorized, "User is not identified");

			// The repository is queried with a one-element id list; an empty result becomes
			// NotFound.
			var message = _emailMessageRepository.GetByIds([messageId]).FirstOrDefault();
			if (message == null)
				throw new ApiException(ApiStatusCode.NotFound, $"Email message {messageId} not found for user {user.Id}");

			if (!_emailService.HasRightsToMessage(user, message.Id, AccessType.Read))
				throw new ApiException(ApiStatusCode.Unauthorized, $"User {user.Id} hasn't rights to the email message {messageId}");

			// Only messages whose sender requested a disposition notification can be answered; the
			// flag is read from the stored message.
			if (!message.IsDispositionNotificationTo)
				throw new ApiException(ApiStatusCode.Unauthorized, $"Read receipt wasn't requested for email message {messageId}");

			// A receipt already sent is not an error: the call returns false and nothing is sent,
			// which keeps repeated calls harmless.
			if (message.MdnSent)
				return false;

			// FolderId of zero or less means there is no folder, so userEmail stays null and the
			// call fails with Unauthorized; the same happens if either lookup returns null.
			var folder = message.FolderId > 0 ? _emailFolderRepository.GetById(message.FolderId) : null;
			var userEmail = folder == null ? null : _userEmailRepository.GetById(folder.UserEmailId);
			if (userEmail == null)
				throw new ApiException(ApiStatusCode.Unauthorized, $"Mailbox of email message {messageId} not found");

			// The parsed From address is preferred, and the raw FromAddress string is the fallback
			// when From or its address is null.
			var recipient = message.From?.Address ?? message.FromAddress;
			if (string.IsNullOrWhiteSpace(recipient))
				throw new ApiException(ApiStatusCode.Unauthorized, "Can't determine the read receipt recipient");

			var mdn = BuildMdn(userEmail.Email, recipient, message.MessageId, message.Subject);

			var saslMechanism = _saslMechanismProvider.GetSaslMechanisms(userEmail, EmailSaslMechanismType.Smtp);
			// The using declaration disposes the connection on every exit path, including the
			// throw below and a failing SendAsync.
			using var connection = await _smtpConnectionProvider.GetSmtpConnectionAsync(userEmail, saslMechanism.SmtpSaslMechanism, ct).ConfigureAwait(false);
			// When the connection is not successful, the status is logged and turned into
			// ServerError; nothing is sent and MdnSent stays unset.
			if (connection.Status != EmailProtocolConnectionStatus.Success)
			{
				_logger.LogWarning("Read receipt for message {Id}: SMTP is unavailable ({Status}: {Error})",
					messageId, connection.Status, connection.StatusError);

				throw new ApiException(ApiStatusCode.ServerError, "SMTP server is unavailable");
			}

			await connection.SendAsync(mdn, ct).ConfigureAwait(false);

			// Only the MdnSent item is written for this message id, so other stored fields of the
			// message are left as they are.
			_emailMessageRepository.SaveData([new EmailMessageData { Id = message.Id, MdnSent = true }], EmailMessageDataItems.MdnSent);

			_logger.LogInformation("Read receipt sent for message {Id} to {Recipient}", messageId, recipient);

			return true;
		}

		/// <summary>
		/// Строит MDN (RFC 3798) с отчётом disposition-notification.
		/// </summary>
		internal static MimeMessage BuildMdn(string mailboxEmail, string recipient, string originalMessageId, string subject)
		{
			// Builds the report message without any I/O, so it can be called and tested on its
			// own.
			var mdn = new MimeMessage();

			// MimeKit's Parse throws if the mailbox address cannot be parsed, which stops the
			// whole send.
			mdn.From.Add(MailboxAddress.Parse(mailboxEmail));
			// An unparsable recipient is still added, using the raw string as both the display
			// name and the address.
			if (MailboxAddress.TryParse(recipient, out var to))
				mdn.To.Add(to);
			else
				mdn.To.Add(new MailboxAddress(recipient, recipient));
			// A null subject becomes an empty string, so the subject is never just a null
			// concatenation.
			mdn.Subject = "Отчёт о прочтении: " + (subject ?? string.Empty);
			// In-Reply-To gets the id without angle brackets, e.g. "<abc@host>" becomes
			// "abc@host", while Original-Message-ID below keeps the value exactly as stored.
			if (!string.IsNullOrEmpty(originalMessageId))
				mdn.InReplyTo = originalMessageId.Trim('<', '>');

			// The report holds a human-readable text part first and the machine-readable
			// notification second.
			var report = new MultipartReport("disposition-notification");

			report.Add(new TextPart("plain")
			{
				Text = "Это автоматический отчёт о прочтении." + System.Environment.NewLine
					+ $"Ваше сообщение было отображено получателем {mailboxEmail}." + System.Environment.NewLine
					+ "Отчёт не гарантирует, что сообщение прочитано человеком."
			});

			var notification = new MessageDispositionNotification();
			notification.Fields.Add("Reporting-UA", "TORTELIO.Mail");
			notification.Fields.Add("Final-Recipient", "rfc822;" + mailboxEmail);
			if (!string.IsNullOrEmpty(originalMessageId))
				notification.Fields.Add("Original-Message-ID", originalMessageId);
			// The disposition states that the receipt was sent by a manual action and that the
			// message was displayed.
			notification.Fields.Add("Disposition", "manual-action/MDN-sent-manually; displayed");
			report.Add(notification);

			mdn.Body = report;

			return mdn;
		}
	}
}
